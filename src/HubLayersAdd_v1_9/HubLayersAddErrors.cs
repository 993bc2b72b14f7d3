/*
 * Defines the error code for a duplicate layer name, with a message in its Description.
 */
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
    public class HubLayersAddErrors
    {
        [Description("Слой с таким именем уже есть")]
        public const string NameAlreadyExists = nameof(NameAlreadyExists);
    }
}
