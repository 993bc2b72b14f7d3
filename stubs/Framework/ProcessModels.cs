// Stand-in for the platform's ELTATIX.Common.Models (missing framework): ProcessView, a process of the assembly as the
// process tree shows it (a row that WFM.Back.ProcessAssembly.GetModels answers), with the marks the tree sets on it.
namespace ELTATIX.Common.Models
{
    public class ProcessView
    {
        public string Name { get; set; }
        public string Action { get; set; }
        public bool Front { get; set; }
        public bool Back { get; set; }
        public bool Permission { get; set; }
    }
}
