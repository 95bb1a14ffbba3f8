/// <summary>
/// One key and its value in a form XmlSerializer can store, since it cannot store a Dictionary.
/// </summary>
public class SerializableKeyValue<TKey, TValue>
{
    public TKey key;
    public TValue value;
}
