/*
 * A STAND-IN for the hand tracker that SignEngine starts; it is not the real tracker. It speaks
 * SignEngine's protocol: first one line {"type":"ready","sandboxed":...}, true only when it really
 * runs inside an AppContainer (asked of its own token on Windows, false elsewhere); then, for each
 * 'F' frame on standard input (a 21-byte header: 'F', width, height and row bytes as little-endian
 * u32, the time as a little-endian double; then the BGRA rows), one line
 * {"type":"frame","t":...,"f":...,"d":...} with 52 points of 5 floats worked out from that frame's
 * light. The frame is cut into 52 columns, and the bright pixels of each (brighter than halfway
 * from the frame's mean to its maximum) give the point: x the column's centre, y their mean row,
 * z the column's mean light, the share of its pixels that are bright, and 1 when it has any. Flag
 * 1 says the frame had something bright to follow. It ends at the end of its input, and logs to
 * standard error.
 *
 * Publish beside the app: dotnet publish stubs/tracker -r win-x64 -o <the app's folder>/Tracker
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.Json;

const int Points = 52, Values = 5;

var sandboxed = OperatingSystem.IsWindows() && InAppContainer();
Console.WriteLine(JsonSerializer.Serialize(new { type = "ready", sandboxed }));
Console.Error.WriteLine($"tracker: ready (sandboxed: {sandboxed})");

var input = Console.OpenStandardInput();
var header = new byte[21];
var frames = 0;
while (input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length)
{
    if (header[0] != 'F')
    {
        Console.Error.WriteLine($"tracker: unknown message 0x{header[0]:X2}, stopping");
        break;
    }
    var width = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(1));
    var height = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(5));
    var row = (int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(9));
    var time = BinaryPrimitives.ReadDoubleLittleEndian(header.AsSpan(13));
    var pixels = new byte[height * row];
    if (input.ReadAtLeast(pixels, pixels.Length, throwOnEndOfStream: false) != pixels.Length) break;

    var (floats, seen) = Track(pixels, width, height, row);
    var data = new byte[floats.Length * 4];
    for (var i = 0; i < floats.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(i * 4), floats[i]);
    Console.WriteLine(JsonSerializer.Serialize(new { type = "frame", t = time, f = seen ? 1 : 0, d = Convert.ToBase64String(data) }));
    frames++;
}
Console.Error.WriteLine($"tracker: input ended after {frames} frames");

// The 52 points of a frame, and whether it had anything bright to follow.
static (float[] Floats, bool Seen) Track(byte[] pixels, int width, int height, int row)
{
    var floats = new float[Points * Values];
    if (width == 0 || height == 0) return (floats, false);
    int Light(int x, int y)
    {
        var p = y * row + x * 4;
        return (pixels[p + 2] * 77 + pixels[p + 1] * 150 + pixels[p] * 29) >> 8;
    }

    long total = 0;
    var max = 0;
    for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var light = Light(x, y);
            total += light;
            max = Math.Max(max, light);
        }
    var mean = (double)total / (width * height);
    var threshold = mean + (max - mean) / 2;

    for (var point = 0; point < Points; point++)
    {
        int from = point * width / Points, to = Math.Max(from + 1, (point + 1) * width / Points);
        double rows = 0, columnLight = 0;
        var bright = 0;
        for (var y = 0; y < height; y++)
            for (var x = from; x < to && x < width; x++)
            {
                var light = Light(x, y);
                columnLight += light;
                if (light <= threshold) continue;
                rows += y;
                bright++;
            }
        var count = (double)(to - from) * height;
        var at = point * Values;
        floats[at] = (float)((from + to) / 2.0 / width);
        floats[at + 1] = bright > 0 ? (float)(rows / bright / height) : 0;
        floats[at + 2] = (float)(columnLight / count / 255);
        floats[at + 3] = (float)(bright / count);
        floats[at + 4] = bright > 0 ? 1 : 0;
    }
    return (floats, max - mean > 16);
}

// Whether this process's token is an AppContainer's (TokenIsAppContainer, 29).
static bool InAppContainer()
{
    if (!OpenProcessToken(GetCurrentProcess(), 0x0008 /* TOKEN_QUERY */, out var token)) return false;
    try { return GetTokenInformation(token, 29, out var isAppContainer, 4, out _) && isAppContainer != 0; }
    finally { CloseHandle(token); }
}

[DllImport("advapi32.dll", SetLastError = true)]
static extern bool OpenProcessToken(nint process, uint access, out nint token);

[DllImport("advapi32.dll", SetLastError = true)]
static extern bool GetTokenInformation(nint token, int infoClass, out uint info, uint length, out uint returned);

[DllImport("kernel32.dll")]
static extern nint GetCurrentProcess();

[DllImport("kernel32.dll")]
static extern bool CloseHandle(nint handle);
