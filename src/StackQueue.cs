using System.Collections.Generic;

/// <summary>
/// A queue that also takes items at its front: Push puts at the front, Enqueue at the back, and
/// Dequeue takes from the front.
/// </summary>
public class StackQueue<T>
{
    private LinkedList<T> m_items = new LinkedList<T>();

    public int Count
    {
        get
        {
            return m_items.Count;
        }
    }

    public void Push(T item)
    {
        m_items.AddFirst(item);
    }

    public void Enqueue(T item)
    {
        m_items.AddLast(item);
    }

    public T Dequeue()
    {
        T item = m_items.First.Value;
        m_items.RemoveFirst();
        return item;
    }
}
