// STAND-IN for a reader of the game's model files (.mdl / .mcd), whose format nothing in the
// repository reads and no package serves. It assumes only that a model file stores each of its
// material slot names as a NUL-terminated ASCII string, and takes as slot names the runs of 3 to 64
// name characters (letters, digits, '_', '-', '.', ':') that end in a NUL byte, first occurrence
// first, each name once. It reads nothing else of the model.
using System.Text;

namespace MaterialEditor.Services;

public static class MdlSlotReader
{
    public static List<string> ReadSlotNames(string path)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var data = File.ReadAllBytes(path);
        int start = 0;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            bool nameChar = b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9'
                or (byte)'_' or (byte)'-' or (byte)'.' or (byte)':';
            if (nameChar) continue;
            int length = i - start;
            if (b == 0 && length is >= 3 and <= 64)
            {
                var name = Encoding.ASCII.GetString(data, start, length);
                if (seen.Add(name)) names.Add(name);
            }
            start = i + 1;
        }
        return names;
    }
}
