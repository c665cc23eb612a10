/*
 * Wraps a StringBuilder starting at 100 characters capacity so it can be pooled as a
 * PoolableDirtyObject; Reset empties it so the instance can be reused.
 */
using System.Text;

namespace PelraTro.ObjectPool
{
    public class StringBuilderWrapper : PoolableDirtyObject<StringBuilderWrapper>
    {
        readonly StringBuilder stringBuilder;
        public StringBuilderWrapper()
        {
            stringBuilder = new StringBuilder(100);
        }

        public void Reset()
        {
            stringBuilder.Clear();
        }

        public StringBuilder InnerStringBuilder { get { return stringBuilder; } }
    }
}
