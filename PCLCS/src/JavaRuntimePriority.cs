/*
 * Moves a Java entry by a signed offset within the shared configured list, removing and
 * reinserting it inside the list's Edit callback while holding a lock on the list.
 */
using System;
using System.IO;
using System.Linq;
using MeloongCore;

namespace PCLCS
{
    public static class JavaRuntimePriority
    {
        public static void Move(Java entry, int offset)
        {
            lock (Configs.JavaList)
            {
                Configs.JavaList.Edit((ref ConcurrentList<Java> values) =>
                {
                    if (values is null)
                        return;

                    var index = values.IndexOf(entry);
                    // checked makes an int overflow throw instead of wrapping to a valid-looking
                    // position.
                    var target = checked(index + offset);
                    // An absent entry or an out-of-range target leaves the list unchanged, e.g.
                    // index 0 with offset -1.
                    if (index < 0 || target < 0 || target >= values.Count)
                        return;

                    // After removal, target is the entry's final index: index 1, offset 2 in four
                    // items ends at 3.
                    values.RemoveAt(index);
                    values.Insert(target, entry);
                });
            }
        }
    }
}
