/*
 * Carries the input fields for adding a layer: name, type, repo, kind and description.
 */
using System;

namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersAddInitObject
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Repo { get; set; }
        public string Kind { get; set; }
        public string Description { get; set; }
    }
}
