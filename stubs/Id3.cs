// Stand-in for the ID3 package (namespace Id3), which NuGet does not serve here.
// Only the members that MainWindow.music_Click calls; the tag is read by TagLibSharp.
using System;
using System.IO;

namespace Id3
{
    /// <summary>
    /// Reads the title and joined performers of an ID3v2 tag from in-memory MP3 bytes through
    /// TagLibSharp, giving null when no such tag is present.
    /// </summary>
    public enum Mp3Permissions
    {
        Read
    }

    public enum Id3TagFamily
    {
        Version2X
    }

    public class Id3Tag
    {
        public string Artists { get; set; }
        public string Title { get; set; }
    }

    public class Mp3 : IDisposable
    {
        class ByteAbstraction : TagLib.File.IFileAbstraction
        {
            private readonly byte[] data;

            public ByteAbstraction(byte[] data)
            {
                this.data = data;
            }

            public string Name => "data.mp3";
            public Stream ReadStream => new MemoryStream(data, false);
            public Stream WriteStream => throw new NotSupportedException();

            public void CloseStream(Stream stream)
            {
                stream.Dispose();
            }
        }

        private readonly TagLib.File file;

        public Mp3(byte[] data, Mp3Permissions permissions)
        {
            file = new TagLib.Mpeg.AudioFile(new ByteAbstraction(data), TagLib.ReadStyle.None);
        }

        public Id3Tag GetTag(Id3TagFamily family)
        {
            if ((file.TagTypesOnDisk & TagLib.TagTypes.Id3v2) == 0)
            {
                return null;
            }

            var tag = file.GetTag(TagLib.TagTypes.Id3v2);

            return new Id3Tag { Artists = tag.JoinedPerformers, Title = tag.Title };
        }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
