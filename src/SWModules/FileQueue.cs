namespace SWModules
{
    /// <summary>
    /// Queue of the names of closed files waiting for transfer. Enqueue stores a copy of the
    /// record; Dequeue blocks until a name is there.
    /// </summary>
    public class FileQueue : FIFOQueue
    {
    }
}
