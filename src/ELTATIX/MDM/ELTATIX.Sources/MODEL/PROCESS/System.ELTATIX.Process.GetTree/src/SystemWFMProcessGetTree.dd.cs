#nullable enable

using System.Collections.Generic;
using ELTATIX.Common.Models;

namespace ELTATIX.Sources.MODEL
{
    /// <summary>
    /// Каталог. Структура: имя; файлы процессов каталога; вложенные каталоги; рекурсия.
    /// </summary>
    public class Catalog
    {
        /// <summary>
        /// Name. Имя каталога.
        /// </summary>
        public string Name { get; init; } = null!;

        /// <summary>
        /// Contents. Файлы процессов каталога.
        /// </summary>
        public List<ProcessView> Contents { get; } = new();

        /// <summary>
        /// Catalogs. Вложенные каталоги.
        /// </summary>
        public List<Catalog> Catalogs { get; } = new();
    }
}
