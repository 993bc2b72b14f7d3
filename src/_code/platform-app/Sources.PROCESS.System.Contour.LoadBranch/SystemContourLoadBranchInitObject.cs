/*
 * Declares an init-object type with no members, so it carries no input.
 */
using Newtonsoft.Json.Linq;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemContourSeedInitObject
    {
    }
}
