// Stand-in for the platform's StateResult (ELTATIX.Common.Definitions, missing framework): the answer of a contour's
// state mark (System.Contour.Pending.Mark), whose fields callers read from the contour's response by name.
namespace ELTATIX.Common.Definitions
{
    public class StateResult
    {
        /// <summary>Whether the mark was applied.</summary>
        public bool Applied { get; set; }

        /// <summary>The contour's branch.</summary>
        public string Branch { get; set; }
    }
}
