using Newtonsoft.Json.Linq;

/// <summary>Работа с массивами в ответах сервисов платформы.</summary>
public static class ArrayHelper
{
    /// <summary>
    /// Значение ответа как JArray: массив — как есть (копией при copy), null/отсутствие — пустой массив,
    /// одиночное значение — массив из него.
    /// </summary>
    public static JArray AsJArray(this JToken value, bool copy = true)
    {
        if (value == null || value.Type == JTokenType.Null)
        {
            return new JArray();
        }
        if (value is JArray array)
        {
            return copy ? (JArray)array.DeepClone() : array;
        }
        return new JArray(copy ? value.DeepClone() : value);
    }
}
