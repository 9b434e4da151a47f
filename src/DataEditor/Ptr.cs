namespace DataEditor
{
    /// <summary>
    /// A reference to another object; the data gives the object's id, and
    /// EditableDataObjectFactory.FixupPointers points m_ptr at it.
    /// </summary>
    public class Ptr<T>
    {
        public T m_ptr;
    }
}
