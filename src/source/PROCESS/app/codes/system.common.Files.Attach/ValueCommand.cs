namespace ELTATIX.Sources.PROCESS
{
    /// <summary>Команда с одним значением: { "Value": ... }.</summary>
    public class ValueCommand<T>
    {
        public ValueCommand(T value)
        {
            Value = value;
        }

        /// <summary>
        /// Renaming this property breaks the "Value" key that the summary documents.
        /// </summary>
        public T Value { get; set; }
    }
}
