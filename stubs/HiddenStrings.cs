// Stand-in for the plugin's own hidden-string lookups. It decodes nothing: every call answers
// with the number it is given, as text (1126 gives "1126").
namespace KeyDecoder
{
    public static class CodePointText
    {
        public static string Decode(int id) => id.ToString();

        public static string hMTFThxcDUX(int id) => id.ToString();
    }
}

namespace StringDecoder
{
    public static class Lookup
    {
        public static string Hx372tSCixx(int id) => id.ToString();
    }
}
