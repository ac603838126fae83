// Stand-in for the networking library (Unity.Collections): the allocator kinds that buffer
// constructors take. The stand-in's buffers are managed arrays, so the kind is only recorded.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
