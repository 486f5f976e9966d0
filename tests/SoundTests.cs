using System.IO;
using System.Text;
using Xunit;

namespace Miqat.Tests
{
    public class SoundTests : Fresh
    {
        static string Head(string file, int length)
        {
            var b = File.ReadAllBytes(file);
            Assert.True(b.Length > length, file + " " + b.Length);
            // Bytes 0–3 and 8–11 of a RIFF header, which read "RIFF" and "WAVE" for a wave file.
            return Encoding.ASCII.GetString(b, 0, 4) + Encoding.ASCII.GetString(b, 8, 4);
        }

        [Fact]
        public void UnknownOrGoneChoicesFallBackToTheDefault()
        {
            string usual = Sounds.DefaultFor(2);
            Assert.True(Recording.Get(Sounds.DefaultFor(0)).Fajr);
            Assert.False(Recording.Get(usual).Fajr);
            Assert.Null(Recording.Get("x"));
            string file = Path.Combine(Store.DataDir, "a.mp3");
            Directory.CreateDirectory(Store.DataDir); File.WriteAllText(file, "x");
            // Empty, null, unknown, a bare missing file name and a missing full path all give the
            // prayer's default.
            foreach (var id in new[] { "", null, "unknown", "missing.mp3", Path.Combine(Store.DataDir, "no.mp3") })
                Assert.Equal(usual, Sounds.Effective(id, 2));
            Assert.Equal(Sounds.DefaultFor(0), Sounds.Effective("", 0));
            Assert.Equal(Recording.All[1].Id, Sounds.Effective(Recording.All[1].Id, 2));
            Assert.Equal("tone", Sounds.Effective("tone", 2));
            Assert.Equal(file, Sounds.Effective(file, 2));
            Assert.Equal(file, Sounds.Adhan(file, 2));
            File.Delete(file);
            // Once the chosen file is deleted, the choice falls back to the default.
            Assert.Equal(usual, Sounds.Effective(file, 2));
            Assert.Equal(Sounds.Adhan(usual, 2), Sounds.Adhan(file, 2));
        }

        [Fact]
        public void FolderListKeepsAudioFilesOnly()
        {
            string dir = Path.Combine(Store.DataDir, "أصواتي"); Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "أذان.mp3"), "x");
            File.WriteAllText(Path.Combine(dir, "ملاحظة.txt"), "x");
            Assert.Equal(new[] { Path.Combine(dir, "أذان.mp3") }, Sounds.List(dir));
            Assert.Empty(Sounds.List(""));
            Assert.Empty(Sounds.List(Path.Combine(dir, "none")));
        }

        [Fact]
        public void ToneChimeAndRecordingsAreWaveFiles()
        {
            Assert.Equal("RIFFWAVE", Head(Sounds.Adhan("tone", 2), 100000));
            Assert.Equal("RIFFWAVE", Head(Sounds.Chime(), 10000));
            foreach (var r in Recording.All)
            {
                string file = Sounds.Adhan(r.Id, 2);
                Assert.StartsWith(Path.Combine(Store.DataDir, "sounds"), file);
                Assert.Equal("RIFFWAVE", Head(file, 1000));
            }
        }

        [Fact]
        public void SpeakerFallsBackToHamed()
        {
            Assert.Equal("hamed", Speaker.Effective(""));
            Assert.Equal("salma", Speaker.Effective("salma"));
            Assert.Equal("windows", Speaker.Effective("windows"));
            Assert.Equal("none", Speaker.Effective("none"));
            // A file path is not a speaker, so it falls back to hamed.
            Assert.Equal("hamed", Speaker.Effective(@"C:\no\x.mp3"));
        }
    }
}
