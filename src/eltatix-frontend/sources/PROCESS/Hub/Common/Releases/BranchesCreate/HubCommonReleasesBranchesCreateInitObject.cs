namespace ELTATIX.Sources.PROCESS
{
    /// <summary>
    /// Data — то, что требуется процессу на входе. В режиме "Выполнить (тест)"
    /// так указываются проект, имя ветки и база, с которыми нужно запустить
    /// процесс. В работе запуск идёт через API, и параметры передаёт он.
    /// </summary>
    public class HubCommonReleasesBranchesCreateInitObject
    {
        /// <summary>
        /// A missing or deleted project ends in ProjectNotFound.
        /// </summary>
        public long ProjectId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The base must be dev or master; otherwise BranchBaseInvalid.
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Id репозиториев, по которым создавать ветки. Если переданы —
        /// берутся по одному слою на репозиторий, и ветка создаётся даже
        /// там, где слоя нет в проекте. Без них — как раньше, "всё в
        /// проекте". Id, а не имя: имя в реестре неуникально.
        /// </summary>
        public string[] CodeRepositories { get; set; }
    }
}
