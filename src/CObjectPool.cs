using System.Collections.Generic;

/// <summary>
/// Keeps objects for reuse: ReserveObject hands out a free one, or a new one when none is free, and
/// lists it in ActiveObjects until FreeObject takes it back.
/// </summary>
public class CObjectPool<T> where T : new()
{
    private Stack<T> m_freeObjects = new Stack<T>();
    private LinkedList<T> m_activeObjects = new LinkedList<T>();

    public LinkedList<T> ActiveObjects
    {
        get
        {
            return m_activeObjects;
        }
    }

    public void Init(int count)
    {
        for (int i = 0; i < count; ++i)
        {
            m_freeObjects.Push(new T());
        }
    }

    public T ReserveObject()
    {
        T obj = m_freeObjects.Count > 0 ? m_freeObjects.Pop() : new T();
        m_activeObjects.AddLast(obj);
        return obj;
    }

    public void FreeObject(T obj)
    {
        if (m_activeObjects.Remove(obj))
        {
            m_freeObjects.Push(obj);
        }
    }
}
