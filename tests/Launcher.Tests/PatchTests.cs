/*
 * Builds a release from the sample's game and edition folders and checks the release format
 * directly. A file's piece decodes into copy and literal operations that rebuild the edition file
 * from the game's source files, and a truncated piece is refused. The manifest signature fails for
 * a changed byte or an empty signature. Versions compare part by part as numbers. A manifest
 * signed with a different key makes fetching over HTTP throw.
 */
using System.IO;
using System.Linq;
using Redux.Patch;
using Redux.Stubs;
using Xunit;

namespace Redux.Launcher.Tests
{
    /// <summary>The release format the jobs rest on: pieces, the signature, versions.</summary>
    public class PatchTests
    {
        [Fact]
        public void PieceRebuildsTheFileFromAGameFileAndLiteralBytes()
        {
            string sample = Kit.Sample(), game = Path.Combine(sample, "game");
            var files = UpdateServer.BuildRelease(game, Path.Combine(sample, "edition"), "1.0.0", Kit.DevKey);
            Manifest man = Manifest.FromBytes(files["manifest.json"]);
            // Each target names the release file holding its piece, so the piece bytes are looked
            // up in the built release by that name.
            byte[] piece = files[man.Targets.Single(t => t.Path == "Data/planets.txt").Piece];

            var ops = PieceFormat.Read(new MemoryStream(piece));
            Assert.Contains(ops, o => o is CopyOp);
            Assert.Contains(ops, o => o is DataOp);
            var output = new MemoryStream();
            // The source paths go in manifest order, each resolved under the game folder, for the
            // copy operations to read from.
            PieceFormat.Apply(ops, man.Sources.Select(s => Path.Combine(game, s.Path)).ToList(), output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(sample, "edition", "Data", "planets.txt")), output.ToArray());

            // Cutting the last five bytes off the piece must make reading fail rather than yield a
            // shorter recipe.
            Assert.Throws<InvalidDataException>(() => PieceFormat.Read(new MemoryStream(piece, 0, piece.Length - 5)));
        }

        [Fact]
        public void SignatureAcceptsTheReleaseAndRefusesAChangedManifest()
        {
            string sample = Kit.Sample();
            var files = UpdateServer.BuildRelease(Path.Combine(sample, "game"), Path.Combine(sample, "edition"), "1.0.0", Kit.DevKey);
            byte[] man = files["manifest.json"], sig = files["manifest.json.sig"];
            Assert.True(Signing.Verify(man, sig, Session.PublicKey()));
            // Flipping the lowest bit of a single byte of the manifest is enough to break the
            // signature.
            man[10] ^= 1;
            Assert.False(Signing.Verify(man, sig, Session.PublicKey()));
            Assert.False(Signing.Verify(man, new byte[0], Session.PublicKey()));
        }

        [Fact]
        public void VersionsCompareAsNumbers()
        {
            Assert.True(Manifest.CompareVersions("1.10.0", "1.9.2") > 0);
            Assert.True(Manifest.CompareVersions("1.9.2", "1.10.0") < 0);
            // A missing part counts as zero, so 1.2 equals 1.2.0. 1.10.0 beats 1.9.2 because 10 >
            // 9 as numbers, although it sorts lower as text.
            Assert.Equal(0, Manifest.CompareVersions("1.2", "1.2.0"));
            Assert.False(Manifest.IsNewer("1.1.0", "1.1.0"));
        }

        [Fact]
        public void ManifestSignedWithAnotherKeyIsRejectedOverHttp()
        {
            string other;
            // A freshly generated RSA key, exported with its private part, so the server signs
            // with a key the launcher does not hold.
            using (var rsa = System.Security.Cryptography.RSA.Create()) other = rsa.ToXmlString(true);
            using (var server = Kit.Serve(Kit.Sample(), "1.0.0", key: other))
                Assert.Throws<SignatureException>(() => Installer.FetchManifest(HttpSource.For(server.Url, "test"), Session.PublicKey()));
        }
    }
}
