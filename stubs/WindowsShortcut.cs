// Stand-in for the WindowsShortcutFactory package, which NuGet does not serve here.
// Only the members that MainWindow's shortcut step calls; Save writes a shell link (.lnk)
// in the public MS-SHLLINK layout: header, LinkInfo with the local path, Unicode strings.
using System;
using System.IO;
using System.Text;

namespace WindowsShortcutFactory
{
    public class WindowsShortcut : IDisposable
    {
        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        public void Save(string lnkPath)
        {
            using (var writer = new BinaryWriter(File.Create(lnkPath)))
            {
                // ShellLinkHeader: HasLinkInfo | HasName | HasWorkingDir | IsUnicode
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(0x02 | 0x04 | 0x10 | 0x80);
                writer.Write(new byte[36]);
                writer.Write(1);
                writer.Write(new byte[12]);

                // LinkInfo: a VolumeID of a fixed drive with no label, then LocalBasePath and an empty CommonPathSuffix
                var basePath = Encoding.Default.GetBytes(Path + "\0");
                const int headerSize = 0x1C, volumeIdSize = 0x11;
                writer.Write(headerSize + volumeIdSize + basePath.Length + 1);
                writer.Write(headerSize);
                writer.Write(1);
                writer.Write(headerSize);
                writer.Write(headerSize + volumeIdSize);
                writer.Write(0);
                writer.Write(headerSize + volumeIdSize + basePath.Length);
                writer.Write(volumeIdSize);
                writer.Write(3);
                writer.Write(0);
                writer.Write(0x10);
                writer.Write((byte) 0);
                writer.Write(basePath);
                writer.Write((byte) 0);

                // StringData: NAME_STRING, WORKING_DIR
                foreach (var text in new[] { Description, WorkingDirectory })
                {
                    writer.Write((ushort) text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }

                // TerminalBlock
                writer.Write(0);
            }
        }

        public void Dispose()
        {
        }
    }
}
