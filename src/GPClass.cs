using System.Runtime.InteropServices;

namespace GaldaLia
{
    public partial class LGPOAdministrativeTemplates
    {
        /// <summary>
        ///     COM coclass of the Group Policy Object, created by GroupPolicyObject.GetInstance.
        /// </summary>
        [ComImport]
        [Guid("EA502722-A23D-11d1-A7D3-0000F87571E3")]
        public class GPClass
        {
        }
    }
}
