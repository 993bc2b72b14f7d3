/*
 * Error codes for file attaching, each code string matching its field name and given a
 * human-readable description.
 */
using System;
using System.ComponentModel;

namespace ELTATIX.Sources.PROCESS
{
	public class SystemCommonFilesAttachErrors
	{
        [Description("Файла нет или он удалён")]
		public const String FileNotFound = "FileNotFound";
		
        [Description("Файл ещё не загружен по ссылке")]
		public const String FileNotUploaded = "FileNotUploaded";
		
        [Description("Файл уже привязан")]
		public const String FileAlreadyAttached = "FileAlreadyAttached";
        
		[Description("Файл загружен другой учёткой")]
        public const String FileNotOwned = "FileNotOwned";
        
        [Description("Срок привязки файла истёк — загрузите заново")]
        public const String FileExpired = "FileExpired";
	}
}
