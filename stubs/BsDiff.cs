// Stand-in for the BsDiff binary delta library (BsDiff.BinaryPatchUtility), which no registry
// serves: a small delta of its own. Create keeps the head and tail that the old and new bytes
// share and stores the middle; Apply rebuilds the new bytes from the old ones and that delta.
using System;
using System.IO;

namespace BsDiff
{
    public static class BinaryPatchUtility
    {
        const int Magic = 0x31544c44; // "DLT1"

        public static void Create(byte[] oldData, byte[] newData, Stream output)
        {
            int shorter = Math.Min(oldData.Length, newData.Length);
            int head = 0;
            while (head < shorter && oldData[head] == newData[head])
                head++;
            int tail = 0;
            while (head + tail < shorter && oldData[oldData.Length - 1 - tail] == newData[newData.Length - 1 - tail])
                tail++;

            BinaryWriter writer = new BinaryWriter(output);
            writer.Write(Magic);
            writer.Write(head);
            writer.Write(tail);
            writer.Write(newData.Length - head - tail);
            writer.Write(newData, head, newData.Length - head - tail);
            writer.Flush();
        }

        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            MemoryStream oldData = new MemoryStream();
            input.CopyTo(oldData);
            byte[] old = oldData.ToArray();

            using (BinaryReader reader = new BinaryReader(openPatchStream()))
            {
                if (reader.ReadInt32() != Magic)
                    throw new InvalidDataException("Not a patch.");
                int head = reader.ReadInt32();
                int tail = reader.ReadInt32();
                int middle = reader.ReadInt32();
                if (head < 0 || tail < 0 || middle < 0 || head + tail > old.Length)
                    throw new InvalidDataException("The patch does not fit the old file.");
                byte[] middleData = reader.ReadBytes(middle);
                if (middleData.Length != middle)
                    throw new InvalidDataException("The patch is cut short.");
                output.Write(old, 0, head);
                output.Write(middleData, 0, middle);
                output.Write(old, old.Length - tail, tail);
            }
        }
    }
}
