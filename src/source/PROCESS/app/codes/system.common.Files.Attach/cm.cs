namespace ELTATIX.Sources.PROCESS
{
    /// <summary>Команда с одним значением: { "Value": ... }.</summary>
    public class cm<T>
    {
        public cm(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
