// Stand-in for the Crest ocean package: the game only imports the namespace (Airmen build without Unity).
namespace Crest
{
    static class Imported { }
}
