/*
 * Holds the state of a seeding run. For each of Crud, Fph and Bph there is a queue of pending
 * items, a current item object, and mirrored and skipped counters, plus the Seed object and its
 * record Id.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using ELTATIX.Common.Definitions.Process;
using ELTATIX.Common.Definitions.Stages;
using ELTATIX.Common.Definitions.Stages.Definitions;

namespace ELTATIX.Sources.PROCESS
{
    public class SystemContourSeedContext
    {
        public JArray CrudQueue     {get; set;}
        public JObject CurrentCrud  {get; set;}

        public JArray FphQueue      {get; set;}
        public JObject CurrentFph   {get; set;}

        public JArray BphQueue      {get; set;}
        public JObject CurrentBph   {get; set;}

        /// <summary>
        /// The counters are long values that start at zero until a stage assigns them.
        /// </summary>
        public long CrudMirrored    {get; set;}
        public long CrudSkipped     {get; set;}

        public long FphMirrored     {get; set;}
        public long FphSkipped      {get; set;}

        public long BphMirrored     {get; set;}
        public long BphSkipped      {get; set;}

        public JObject Seed         {get; set;}
        public long SeedId          {get; set;}
    }
}
