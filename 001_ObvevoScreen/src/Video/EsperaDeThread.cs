/*
 * Waits up to ms milliseconds for a thread to end, counting null as already ended and returning
 * false instead of joining itself.
 */
namespace Obvevo.Screen.Video;

public static class EsperaDeThread
{
    public static bool Juntar(Thread? thread, int ms)
    {
        if (thread is null)
            return true;
        if (ReferenceEquals(thread, Thread.CurrentThread))
            return false;
        return thread.Join(ms);
    }
}
