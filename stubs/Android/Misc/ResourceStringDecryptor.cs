// Stand-in for the product's hidden-string reader: it decodes nothing and only names the id (see DESIGN.md, "Hidden strings").
namespace ALmgn1RMbc5Ifmal5f
{
    public class ResourceStringDecryptor
    {
        public static string ReadDecryptedString(int n)
        {
            return "hidden-" + n;
        }
    }
}
