using System.ComponentModel.DataAnnotations;
using CRUD.Core.Definitions;
using Newtonsoft.Json.Linq;
using SAL.Schema;

namespace CRUD.Models.FrontProcessHandler
{
    /// <summary>
    /// Entity
    /// </summary>
    public class FrontProcessHandlerEntity : IEntity<long>
    {
        #region Properties
        /// <summary>
        /// 
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [Required]
        public string Layer { get; set; }

        /// <summary>
        /// 
        /// </summary>
        public JObject Channels { get; set; }

        /// <summary>
        /// 
        /// </summary>
        public string Operation { get; set; } = null;

        /// <summary>
        /// 
        /// </summary>
        [Required]
        [RegularExpression("^[a-zA-Z][a-zA-Z\\d\\.]+[^\\.]$")]
        public string Method { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [RegularExpression("^V(0|[1-9][0-9]*)$")]
        public string ApiVersion { get; set; } = null;
        
        /// <summary>
        /// 
        /// </summary>
        [Required]
        public string ProcessName { get; set; }

        /// <summary>
        /// 
        /// </summary>
        public int? Priority { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [Required]
        [AllowedValues("Async","Execute")]
        public string HandlerType { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [Required]
        public bool SaveCompleted { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [Required]
        public bool SaveManual { get; set; }
        
        /// <summary>
        /// 
        /// </summary>
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public JArray CommandDto { get; set; }
        
        /// <summary>
        /// 
        /// </summary>
        [Properties("[{\"Name\":\"Name\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Type\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"IsRequired\",\"Type\":\"bool\",\"Enums\":[]},{\"Name\":\"Enums\",\"Type\":\"JArray\",\"Enums\":[]},{\"Name\":\"Pattern\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"PatternErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Min\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Max\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MinLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MinLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"MaxLength\",\"Type\":\"int?\",\"Enums\":[]},{\"Name\":\"MaxLengthErrorMessage\",\"Type\":\"string\",\"Enums\":[]},{\"Name\":\"Properties\",\"Type\":\"JArray\",\"Enums\":[]}]")]
        public JArray ResultDto { get; set; }

        /// <summary>
        /// 
        /// </summary>
        [Properties("[{\"Name\":\"Code\",\"Type\":\"string\",\"IsRequired\":true,\"Enums\":[]},{\"Name\":\"Description\",\"Type\":\"string\",\"Enums\":[]}]")]
        public JArray ErrorsDto { get; set; }
        #endregion
    }
}
