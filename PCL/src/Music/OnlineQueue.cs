/*
 * Keeps the online play queue: an ordered list of tracks, each with the provider to fetch it from,
 * plus a cursor that is -1 whenever the list is empty. SetAsync, NextAsync and PreviousAsync move
 * the cursor under Gate, raise Changed, then hand the chosen entry to PlayIndexAsync.
 * PlayIndexAsync asks that track's own provider for a play URL and passes it to
 * ModMusic.MusicPlayUrl. Playback failures are only logged and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Meloong = MeloongCore;

namespace PCL.Music;

/// <summary>一首可放入队列的在线歌曲，连同它的来源供应商。</summary>
internal sealed record OnlineTrack(MusicTrack Track, IMusicProvider Provider);

/// <summary>
/// 在线播放队列。
/// 把搜索结果连着"它走哪个源"一起放进去，再交给<see cref="ModMusic"/>逐首取播放地址播放。
/// 播放本身走<see cref="ModMusic.MusicPlayUrl"/>。
/// </summary>
internal static class OnlineQueue
{
    /// <summary>队列发生结构性变化（设置/清空）。</summary>
    internal static event Action? Changed;

    /// <summary>当前游标指向一首已上屏的歌。</summary>
    internal static bool Active
    {
        get
        {
            lock (Gate)
            {
                // The cursor can be zero or more only while the list has items, because SetAsync
                // and Clear reset it to -1 whenever the list becomes empty.
                return _items.Count > 0 && _index >= 0;
            }
        }
    }

    /// <summary>用一份搜索结果替换队列并从头开始放。</summary>
    /// <param name="tracks">搜索结果；为空则等同于清空。</param>
    /// <param name="start">从第几首起放。</param>
    internal static async Task SetAsync(IReadOnlyList<OnlineTrack> tracks, int start)
    {
        lock (Gate)
        {
            _items.Clear();
            _items.AddRange(tracks);
            // Clamping keeps an out-of-range start inside the list: with 5 tracks, a start of 9
            // plays index 4 and a start of -2 plays index 0.
            _index = tracks.Count == 0 ? -1 : Math.Clamp(start, 0, tracks.Count - 1);
        }
        // Changed is raised after the lock is released, so handlers can read Active or Current
        // without waiting on Gate.
        Changed?.Invoke();
        await PlayIndexAsync(_index).ConfigureAwait(true);
    }

    /// <summary>播放下一首；播到头则从第一首绕回去。</summary>
    internal static Task NextAsync()
    {
        lock (Gate)
        {
            if (_items.Count == 0) return Task.CompletedTask;
            // The modulo wraps the last index back to 0: with 3 tracks, index 2 becomes 0.
            _index = (_index + 1) % _items.Count;
        }
        Changed?.Invoke();
        return PlayIndexAsync(CurrentIndex);
    }

    /// <summary>播放上一首；在第一首再按"上一首"则跳到末尾。</summary>
    internal static Task PreviousAsync()
    {
        lock (Gate)
        {
            if (_items.Count == 0) return Task.CompletedTask;
            // C# `%` keeps the sign of the dividend, so the count is added back before taking the
            // modulo again: with 3 tracks, index 0 gives ((-1 % 3) + 3) % 3 = 2.
            _index = ((_index - 1) % _items.Count + _items.Count) % _items.Count;
        }
        Changed?.Invoke();
        return PlayIndexAsync(CurrentIndex);
    }

    /// <summary>当前游标。</summary>
    private static int CurrentIndex
    {
        get
        {
            lock (Gate)
            {
                return _index;
            }
        }
    }

    /// <summary>当前游标上的歌曲，队列为空时为空。</summary>
    internal static OnlineTrack? Current
    {
        get
        {
            lock (Gate)
            {
                return _index >= 0 && _index < _items.Count ? _items[_index] : null;
            }
        }
    }

    /// <summary>清空队列。</summary>
    internal static void Clear()
    {
        lock (Gate)
        {
            _items.Clear();
            _index = -1;
        }
        Changed?.Invoke();
    }

    private static async Task PlayIndexAsync(int index)
    {
        OnlineTrack? entry;
        lock (Gate)
        {
            // The entry is copied under the lock, so the network call below runs without holding
            // Gate.
            entry = index >= 0 && index < _items.Count ? _items[index] : null;
        }
        if (entry == null) return;
        try
        {
            var source = await entry.Provider.GetPlayUrlAsync(entry.Track).ConfigureAwait(true);
            // An empty URL means the provider could not resolve the track. Its Error text is
            // logged when present, and nothing is played.
            if (source.Url.Length == 0)
            {
                Meloong.Logger.Warn(null,
                    $"在线音乐无法取得播放地址：{source.Error ?? entry.Track.Name}");
                return;
            }
            ModMusic.MusicPlayUrl(source.Url, entry.Track.Name, entry.Track.Artists);
        }
        catch (Exception ex)
        {
            Meloong.Logger.Warn(ex, "在线音乐播放失败");
        }
    }

    private static readonly List<OnlineTrack> _items = new List<OnlineTrack>();
    private static readonly object Gate = new object();
    private static int _index = -1;
}
