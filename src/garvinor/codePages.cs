/*
 * Registers the code-page encodings when the module loads, before any code asks for gb2312.
 */
using System.Runtime.CompilerServices;
using System.Text;

namespace garvinor
{
    static class CodePages
    {
        //
        // 新浪页面是gb2312编码, .NET 需先注册代码页才能 GetEncoding("gb2312")
        //
        [ModuleInitializer]
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
