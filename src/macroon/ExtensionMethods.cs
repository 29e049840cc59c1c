/*
 * No-op extensions that let a caller discard a task explicitly without awaiting it. The task is
 * not observed, so its exceptions are not handled here.
 */
namespace macroon
{
    public static class ExtensionMethods
    {
        public static void IgnoreResult<T>(this Task<T> task)
        {
        }

        public static void IgnoreResult(this Task task)
        {
        }
    }
}
