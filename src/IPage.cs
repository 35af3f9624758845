/*
 * Read-only flag telling whether a page allows moving on.
 */
using System;

namespace GaldaLia {
	internal interface IPage {

		Boolean CanProceed {
			get;
		}
	}
}
