/*
 * Runs an HTTP server on the loopback address that lists the recording files in the root's
 * subfolders and serves each one's thumbnail, single frames and mixed sound, along with a page
 * that plays them. Start registers the address and launches Listen, which hands each request to
 * Serve on its own task. Serve turns what Answer returns into the response, and a null answer or a
 * file error into a 404. Answer calls Scan for the list and for every media request. Scan re-reads
 * only files whose size or write time changed, through Read and a cache it swaps under gate.
 * Dispose closes the listener, which ends Listen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Multipla.Recordings.Web
{
    /// <summary>
    /// Serves every recording under the root to a browser on this computer. Answers on background
    /// threads and never touches Unity objects.
    /// </summary>
    internal sealed class RecordingServer : IDisposable
    {
        private readonly string root;
        private readonly int port;
        /// <summary>
        /// Called from Start and, through Read, from request tasks on thread-pool threads, so it
        /// may run off the caller's thread.
        /// </summary>
        private readonly Action<string> warn;
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Held for a whole Scan, so two requests at once never walk the folders together or swap
        /// cache over each other; Read relies on it, as it reads cache without a lock of its own.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// What each file gave when last read, by full path; read again when its size or time
        /// changes. A file that did not read keeps null facts, so it is warned about once.
        /// </summary>
        private Dictionary<string, Cached> cache = new Dictionary<string, Cached>();

        /// <summary>
        /// Only stores its arguments; nothing listens until Start.
        /// </summary>
        public RecordingServer(string root, int port, Action<string> warn)
        {
            this.root = root;
            this.port = port;
            this.warn = warn;
        }

        /// <summary>
        /// Also the listener's only prefix, which HttpListener requires to end in '/'.
        /// </summary>
        public string Address => "http://127.0.0.1:" + port + "/";

        /// <summary>
        /// Listens on 127.0.0.1 only. False, with a warning, when the port cannot be had.
        /// </summary>
        public bool Start()
        {
            // On any caught failure the listener stays unstarted and Listen is never run; other
            // exception types reach the caller.
            try
            {
                listener.Prefixes.Add(Address);
                listener.Start();
            }
            catch (Exception e) when (e is HttpListenerException or SocketException or InvalidOperationException)
            {
                warn($"The recordings web page could not start on port {port}: {e.Message}");
                return false;
            }

            // Not awaited: the loop runs on the thread pool until the listener stops, and Start
            // returns at once.
            Task.Run(Listen);
            return true;
        }

        public void Dispose()
        {
            try
            {
                // Closing makes the pending GetContextAsync in Listen fail, which ends its loop
                // through its catch.
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
                // Already closed.
            }
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                try
                {
                    // ConfigureAwait(false) keeps the loop on thread-pool threads rather than any
                    // captured context; nothing here needs one.
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    // Each on its own, so a long sound does not hold up the frames.
                    _ = Task.Run(() => Serve(context));
                }
                catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
                {
                    // Any of these means the listener was closed or failed, so the loop stops for
                    // good; a request that fails later is handled inside Serve instead.
                    return;
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            // Disposing the response closes it, which sends the reply on every path out of this
            // method, including after a failed write.
            using var response = context.Response;
            try
            {
                (string Type, byte[] Body)? answer;
                try
                {
                    // IDs made by Scan hold only ASCII letters, digits, '-' and '_', so they need
                    // no escaping in the path and compare directly.
                    answer = Answer(context.Request.Url.AbsolutePath);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // The file went or changed since the folders were looked at.
                    answer = null;
                }

                // A missing route, ID or frame and a file error all end here as the same
                // plain-text 404.
                var (type, body) = answer ?? ("text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Nie ma tu niczego."));
                response.StatusCode = answer is null ? 404 : 200;
                response.ContentType = type;
                // An ID may name another file later.
                response.Headers["Cache-Control"] = "no-store";
                // With the length set before writing, the body goes out in one piece rather than
                // chunked.
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException or InvalidOperationException)
            {
                // The browser went away, or the server was stopped.
            }
        }

        /// <summary>
        /// Routes "/" to the page, "/recordings" to the JSON list, and "/thumbnail/ID",
        /// "/frame/ID/N" and "/sound/ID" to one recording's media; anything else gives null,
        /// including a trailing slash, since "/sound/ID/" splits into four parts.
        /// </summary>
        private (string Type, byte[] Body)? Answer(string path)
        {
            if (path == "/")
            {
                return ("text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page));
            }

            if (path == "/recordings")
            {
                return ("application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json(Scan())));
            }

            // "/frame/ID/N" splits into "", "frame", ID, N.
            var parts = path.Split('/');
            // Any path of three or more parts rescans the folders to find its ID, so a file added
            // or removed since the list was fetched is seen; null when no ID matches, and every
            // media case below needs a match.
            var entry = parts.Length >= 3 ? Scan().FirstOrDefault(e => e.Item.Id == parts[2]) : null;
            switch (parts.Length > 1 ? parts[1] : "", parts.Length)
            {
                // Empty when the recording has no death frame, so such a thumbnail is a 404 and
                // the page hides the image.
                case ("thumbnail", 3) when entry is not null && entry.Item.Facts.Thumbnail.Length > 0:
                    return ("image/jpeg", entry.Item.Facts.Thumbnail);
                // NumberStyles.None admits digits only, so n is never negative, and "+1", " 1" or
                // an overflowing number fail; e.g. "/frame/run_1/12" on a recording of 12 frames
                // fails the bound, as indexes run 0 to 11.
                case ("frame", 4) when entry is not null && int.TryParse(parts[3], NumberStyles.None,
                                          CultureInfo.InvariantCulture, out int n) && n < entry.Layout.Frames.Count:
                    using (var stream = Open(entry.Item.Path))
                    {
                        return ("image/jpeg", RecordingFile.ReadFrame(stream, entry.Layout.Frames[n]));
                    }
                case ("sound", 3) when entry is not null:
                    // Unlike a frame, the sound needs the whole file read and parsed on every
                    // request.
                    var recording = RecordingFile.Read(File.ReadAllBytes(entry.Item.Path));
                    return ("audio/wav", Wav(recording.MixedSound(), recording.SampleRate));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Looks at each folder under the root anew, as recordings appear while the game runs. One
        /// file name and size in several folders is one recording with a source for each. Newest first.
        /// </summary>
        private List<Entry> Scan()
        {
            // Keyed by file name and size: the first folder in ordinal order to hold a copy
            // supplies the path and facts, and each later copy only adds a source.
            var found = new Dictionary<(string Name, long Bytes), (string Path, Cached Read, List<RecordingSource> Sources)>();
            lock (gate)
            {
                // Built anew on each walk, so when it replaces cache, files that are gone drop out
                // of it.
                var fresh = new Dictionary<string, Cached>();
                try
                {
                    foreach (var folder in new DirectoryInfo(root).GetDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
                    {
                        // Any folder other than the two named ones counts as a save, named after
                        // its folder.
                        var kind = folder.Name == RecordingRules.OwnFolder ? SourceKind.Own
                            : folder.Name == RecordingRules.OthersFolder ? SourceKind.Others : SourceKind.Save;
                        foreach (var file in folder.GetFiles("*" + RecordingFile.Extension))
                        {
                            // Read looks in the previous scan's cache, which stays in place until
                            // the walk ends.
                            var read = fresh[file.FullName] = Read(file);
                            if (read.Facts is null)
                            {
                                continue;
                            }

                            // Same name but another size is a separate recording.
                            if (!found.TryGetValue((file.Name, file.Length), out var same))
                            {
                                found[(file.Name, file.Length)] = same = (file.FullName, read, new List<RecordingSource>());
                            }

                            same.Sources.Add(new RecordingSource(kind, folder.Name));
                        }
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // No recordings yet, or a folder deleted meanwhile, as a fired crew's is.
                }

                // Swapped only here, under gate, so Read never sees a half-built dictionary.
                cache = fresh;
            }

            var entries = new List<Entry>();
            // Ordered by name, then by size ascending, so of two same-named files the smaller
            // keeps the plain ID; e.g. "run 1" at 2000 and 3000 bytes become "run_1" and
            // "run_1-3000".
            foreach (var ((name, bytes), (path, read, sources)) in found.OrderBy(p => p.Key.Name, StringComparer.Ordinal).ThenBy(p => p.Key.Bytes))
            {
                // Letters, digits and '-' stay, the rest become '_'. A second file of that name gets its size added.
                var id = new string(Path.GetFileNameWithoutExtension(name)
                    .Select(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '-' ? c : '_').ToArray());
                if (entries.Any(e => e.Item.Id == id))
                {
                    id += "-" + bytes;
                }

                entries.Add(new Entry(new RecordingItem(id, path, bytes, read.Facts, sources), read.Layout));
            }

            // Newest recording time first; equal times fall back to FileName, descending in
            // ordinal order.
            return entries.OrderByDescending(e => e.Item.Facts.Info.RecordedAtUtc)
                          .ThenByDescending(e => e.Item.FileName, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Runs only inside Scan's lock. A file counts as unchanged only when both its length and
        /// its last write time match the cached ones; either change reads it again.
        /// </summary>
        private Cached Read(FileInfo file)
        {
            if (cache.TryGetValue(file.FullName, out var old) && old.Bytes == file.Length && old.Time == file.LastWriteTimeUtc)
            {
                return old;
            }

            try
            {
                using var stream = Open(file.FullName);
                var layout = RecordingFile.ReadLayout(stream);
                var times = layout.Frames.Select(f => f.TimeMs).ToList();
                // DeathFrame is given the frame times and the duration and may return no index,
                // and the thumbnail is then empty.
                var thumbnail = RecordingRules.DeathFrame(times, layout.DurationMs) is int death
                    ? RecordingFile.ReadFrame(stream, layout.Frames[death])
                    : Array.Empty<byte>();
                // Size comes from the thumbnail, so a recording without one reports 0 by 0.
                var (width, height) = JpegSize(thumbnail);
                return new Cached(file.Length, file.LastWriteTimeUtc, layout, new RecordingFacts(layout.Info,
                    layout.DurationMs, times.Count, RecordingRules.FramesPerSecond(times), width, height, thumbnail));
            }
            // As in the game's lists, a half-written or foreign file leaves the others listed.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                warn($"Recording {file.FullName} is left out of the web page: {e.Message}");
                // Layout and facts stay null, which is what makes Scan skip the file.
                return new Cached(file.Length, file.LastWriteTimeUtc, null, null);
            }
        }

        // The game may write or delete the file meanwhile.
        private static FileStream Open(string path) =>
            new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

        /// <summary>
        /// Width and height from the JPEG's start-of-frame segment; 0 and 0 when there is none.
        /// </summary>
        private static (int Width, int Height) JpegSize(byte[] jpeg)
        {
            // Starts after the two-byte start-of-image marker and walks segments: an 0xFF, a
            // marker byte and a big-endian length that counts itself. It stops at the first byte
            // that is not 0xFF, or when fewer than nine bytes remain, so an empty or cut-off
            // thumbnail gives (0, 0).
            for (var i = 2; jpeg.Length > 1 && jpeg[1] == 0xD8 && i + 8 < jpeg.Length && jpeg[i] == 0xFF;)
            {
                int marker = jpeg[i + 1];
                // SOF0 to SOF15, less C4, C8 and CC, which are other segments.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    // After the marker come the length, one precision byte, then height and width,
                    // each big-endian; e.g. FF C0 00 11 08 01 68 02 80 gives height 0x0168 = 360
                    // and width 0x0280 = 640, returned as (640, 360).
                    return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6]);
                }

                // An 0xFF after 0xFF is fill and is skipped one byte at a time. Otherwise i jumps
                // over the two marker bytes plus the segment length; e.g. a length of 0x0010 moves
                // it on by 18.
                i += marker == 0xFF ? 1 : 2 + ((jpeg[i + 2] << 8) | jpeg[i + 3]);
            }

            return (0, 0);
        }

        /// <summary>
        /// A RIFF WAVE file of 16-bit mono PCM.
        /// </summary>
        private static byte[] Wav(short[] samples, int sampleRate)
        {
            // The header is exactly 44 bytes, so the writer fills the array up to offset 44 and
            // the samples take the rest, two bytes each.
            var wav = new byte[44 + samples.Length * 2];
            var writer = new BinaryWriter(new MemoryStream(wav));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // BinaryWriter writes little-endian, as WAVE needs. The RIFF size leaves out "RIFF"
            // and this field; e.g. 22050 samples give 44144 bytes in all and 44136 here.
            writer.Write(wav.Length - 8);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // Length of the fmt chunk's body.
            writer.Write(16);
            // Format tag and channel count go out as one int, low half first, giving the bytes 01
            // 00 01 00.
            writer.Write(0x10001); // PCM, one channel
            writer.Write(sampleRate);
            // Bytes per second: one channel of two-byte samples.
            writer.Write(sampleRate * 2);
            // Block align 2 and 16 bits a sample, packed the same way as the bytes 02 00 10 00.
            writer.Write(0x100002); // two bytes a sample, 16 bits
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length * 2);
            // Copies the samples' bytes straight after the header, in the order they lie in
            // memory.
            Buffer.BlockCopy(samples, 0, wav, 44, samples.Length * 2);
            return wav;
        }

        private static string Json(List<Entry> entries)
        {
            // Builds the list the page reads, one object per recording, in Scan's newest-first
            // order.
            var json = new JsonWriter().StartArray();
            foreach (var (item, layout) in entries)
            {
                var (info, facts) = (item.Facts.Info, item.Facts);
                // The 'Z' is literal text: the time is formatted as stored, with no conversion.
                // Duration is sent both as RecordingRules.Clock's text and as raw milliseconds.
                json.StartObject().Property("id", item.Id).Property("player", info.Player)
                    .Property("moon", info.Moon).Property("day", info.Day).Property("cause", info.Cause)
                    .Property("recordedAt", info.RecordedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
                    .Property("durationMs", facts.DurationMs).Property("duration", RecordingRules.Clock(facts.DurationMs))
                    .Property("frames", facts.Frames).Property("framesPerSecond", facts.FramesPerSecond)
                    .Property("width", facts.Width).Property("height", facts.Height).Property("bytes", item.Bytes)
                    .Name("sources").StartArray();
                foreach (var source in item.Sources)
                {
                    json.StartObject().Property("kind", source.Kind.ToString()).Property("name", source.Name).EndObject();
                }

                // The page binary-searches these times to choose which /frame index to fetch, so
                // they go out in the layout's frame order, which those indexes refer to.
                json.EndArray().Name("frameTimesMs").StartArray();
                foreach (var frame in layout.Frames)
                {
                    json.Value(frame.TimeMs);
                }

                json.EndArray().EndObject();
            }

            return json.EndArray().ToString();
        }

        /// <summary>
        /// Layout and Facts are null for a file that did not read; Bytes and Time decide whether it
        /// is read again.
        /// </summary>
        private sealed record Cached(long Bytes, DateTime Time, RecordingLayout Layout, RecordingFacts Facts);

        /// <summary>
        /// Keeps the layout beside the item, as Answer needs its frame positions and Json its frame
        /// times.
        /// </summary>
        private sealed record Entry(RecordingItem Item, RecordingLayout Layout);

        /// <summary>
        /// Plays a recording as its file is laid out for: each frame fetched when it is due, the
        /// sound only once the viewer turns it on.
        /// </summary>
        private const string Page = """
<!DOCTYPE html>
<html lang="pl"><head><meta charset="utf-8"><title>Nagrania</title><style>
body{font:15px sans-serif;margin:0 16px;background:#16181b;color:#ddd}h1{font-size:20px}
#list{display:flex;flex-wrap:wrap;gap:12px;margin-bottom:16px}.m{font-size:12px;color:#999}
.r{width:250px;background:#24272c;border-radius:6px;padding:8px;cursor:pointer}.r:hover{background:#31353b}
.r img{width:100%;aspect-ratio:16/9;object-fit:contain;background:#000;display:block}
#player{display:none;margin-bottom:16px}#v{max-width:100%;max-height:65vh;background:#000;display:block}
#bar{display:flex;gap:8px;align-items:center;margin-top:6px;max-width:900px}#seek{flex:1}
</style></head><body><h1>Nagrania: chwile przed śmiercią</h1>
<div id="player"><p id="title"></p><img id="v" alt=""><div id="bar"><button id="play"></button>
<input id="seek" type="range" min="0" value="0"><span id="time"></span><button id="sound"></button></div></div>
<div id="list">Wczytywanie…</div><script>
const $=id=>document.getElementById(id),v=$('v'),where={Own:'Moje',Others:'Od innych'};
const clock=ms=>Math.floor(ms/60000)+':'+String(Math.floor(ms/1000)%60).padStart(2,'0');
const esc=s=>String(s).replace(/[&<>"]/g,c=>'&#'+c.charCodeAt(0)+';');
const size=b=>b<1048576?Math.round(b/1024)+' KB':(b/1048576).toFixed(1).replace('.',',')+' MB';
let rec=null,pos=0,start=0,playing=false,shown=-1,loading=false,audio=null,sound=false;
fetch('recordings').then(r=>r.json()).then(list=>{$('list').textContent=list.length?'':'Brak nagrań.';
 for(const r of list){const d=document.createElement('div');d.className='r';d.onclick=()=>choose(r);
  d.innerHTML=`<img src="thumbnail/${r.id}" alt="" onerror="this.style.visibility='hidden'"><p><b>${esc(r.player)}</b>: ${esc(r.cause)}<br>${esc(r.moon)}, dzień ${r.day}</p><div class="m">${new Date(r.recordedAt).toLocaleString('pl-PL')}<br>${r.duration} · ${r.framesPerSecond} kl./s · ${r.width}×${r.height} · ${size(r.bytes)}<br>${r.sources.map(s=>esc(where[s.kind]||'Zapis '+s.name)).join(', ')}</div>`;
  $('list').append(d)}}).catch(()=>$('list').textContent='Nie udało się wczytać listy nagrań.');
const now=()=>playing?Math.min(rec.durationMs,performance.now()-start):pos;
function choose(r){if(audio)audio.pause();audio=null;sound=playing=false;rec=r;pos=0;shown=-1;$('seek').max=r.durationMs;
 $('player').style.display='block';$('title').textContent=`${r.player}, ${r.moon}, dzień ${r.day}: ${r.cause}`;play(true);scrollTo(0,0)}
function play(on){pos=now();if(on&&pos>=rec.durationMs)pos=0;playing=on;start=performance.now()-pos;sync();
 $('play').textContent=on?'Pauza':'Odtwórz';$('sound').textContent=sound?'Wyłącz dźwięk':'Włącz dźwięk'}
function sync(){if(!audio||!audio.src)return;audio.currentTime=now()/1000;if(playing&&sound)audio.play();else audio.pause()}
function frameAt(t){const f=rec.frameTimesMs;let lo=0,hi=f.length-1,i=0;
 while(lo<=hi){const m=(lo+hi)>>1;if(f[m]<=t){i=m;lo=m+1}else hi=m-1}return i}
function tick(){if(rec){const t=now(),n=frameAt(t);if(playing&&t>=rec.durationMs)play(false);
 $('seek').value=t;$('time').textContent=clock(t)+' / '+rec.duration;
 if(rec.frames&&n!==shown&&!loading){shown=n;loading=true;v.src=`frame/${rec.id}/${n}`}}requestAnimationFrame(tick)}
v.onload=v.onerror=()=>loading=false;
$('play').onclick=()=>play(!playing);
$('seek').oninput=e=>{pos=+e.target.value;start=performance.now()-pos;sync()};
$('sound').onclick=()=>{sound=!sound;if(sound&&!audio){const a=audio=new Audio();
 fetch('sound/'+rec.id).then(x=>x.blob()).then(b=>{a.onloadedmetadata=sync;a.src=URL.createObjectURL(b)})}play(playing)};
tick();
</script></body></html>
""";
    }
}
