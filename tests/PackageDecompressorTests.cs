/*
 * Tests PackageDecompressor.Decompress against packages built in memory from one seeded body: a
 * plain package, and the same body split into 128 KiB chunks of 64 KiB blocks compressed with zlib
 * or the system LZO library, behind a table of chunk records. A compressed package must decompress
 * to the plain one byte for byte, other input must come back as the same array, and broken chunks
 * or an unknown compression must throw with set messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class PackageDecompressorTests
{
	const int Table = 53; // tag, version, header size, "None" name in ANSI, flags, 28 other bytes

	[DllImport ("liblzo2.so.2")]
	static extern int lzo1x_1_compress (byte[] src, nuint srcLen, byte[] dst, ref nuint dstLen, byte[] wrk);

	// random literals, the same again 20 KiB on (far matches), then a small alphabet (near matches)
	static byte[] Body ()
	{
		var r = new Random (7);
		var body = new byte[0x30000];
		for (int i = 0; i < body.Length; i++)
			body[i] = i % 0x10000 < 0x5000 ? (byte)r.Next (256) : i % 0x10000 < 0xA000 ? body[i - 0x5000] : (byte)r.Next (4);
		return body;
	}

	static byte[] Block (int compression, byte[] body, int at, int len)
	{
		if (compression == 2) {
			var dst = new byte[len * 2];
			nuint n = (nuint)dst.Length;
			// n goes in as the buffer's capacity and comes back as the compressed length.
			Assert.Equal (0, lzo1x_1_compress (body[at..(at + len)], (nuint)len, dst, ref n, new byte[0x20000]));
			return dst[..(int)n];
		}
		var ms = new MemoryStream ();
		// Disposing the stream before ToArray writes out the last compressed data.
		using (var z = new ZLibStream (ms, CompressionLevel.Optimal)) z.Write (body, at, len);
		return ms.ToArray ();
	}

	// the package of body, compressed in chunks of 128 KiB and blocks of 64 KiB; compression 0 is the plain package
	static byte[] Pack (int compression, byte[] body, bool wide = false)
	{
		var chunks = new List<byte[]> ();
		for (int at = 0; compression != 0 && at < body.Length; at += 0x20000) {
			int len = Math.Min (0x20000, body.Length - at);
			var blocks = new List<byte[]> ();
			for (int b = 0; b < len; b += 0x10000) blocks.Add (Block (compression, body, at + b, Math.Min (0x10000, len - b)));
			var c = new BinaryWriter (new MemoryStream ());
			// Chunk header: tag, block size, summed compressed sizes, uncompressed length, then a
			// compressed and uncompressed size per block; a 0x30000 body gives chunks of 0x20000
			// (two blocks) and 0x10000 (one).
			c.Write (0x9E2A83C1u); c.Write (0x10000); c.Write (blocks.Sum (z => z.Length)); c.Write (len);
			for (int b = 0; b < blocks.Count; b++) { c.Write (blocks[b].Length); c.Write (Math.Min (0x10000, len - b * 0x10000)); }
			blocks.ForEach (c.Write);
			chunks.Add (((MemoryStream)c.BaseStream).ToArray ());
		}
		var w = new BinaryWriter (new MemoryStream ());
		w.Write (0x9E2A83C1u); w.Write (0L);
		// A wide name is stored as -5 and UTF-16, 5 bytes longer, so offsets from Table hold only
		// for narrow packages.
		w.Write (wide ? -5 : 5); w.Write ((wide ? Encoding.Unicode : Encoding.ASCII).GetBytes ("None\0"));
		w.Write (compression == 0 ? 8u : 0x02000008u);
		w.Write (Enumerable.Repeat ((byte)255, 28).ToArray ());
		w.Write (compression); w.Write (chunks.Count);
		// The +4 skips the trailing int, so plain is where the body starts in the plain package
		// and packed is where chunk data starts; narrow with two chunks gives 65 and 97.
		long plain = w.BaseStream.Position + 4, packed = plain + 16 * chunks.Count;
		for (int i = 0; i < chunks.Count; i++) {
			w.Write ((int)plain + i * 0x20000); w.Write (Math.Min (0x20000, body.Length - i * 0x20000));
			w.Write ((int)packed); w.Write (chunks[i].Length);
			packed += chunks[i].Length;
		}
		w.Write (0x12345678); // rest of the summary
		if (compression == 0) w.Write (body);
		chunks.ForEach (w.Write);
		return ((MemoryStream)w.BaseStream).ToArray ();
	}

	[Theory]
	[InlineData (1, false)]
	[InlineData (2, false)]
	[InlineData (1, true)]
	public void DecompressesToThePlainPackage (int compression, bool wide)
	{
		var body = Body ();
		Assert.Equal (Pack (0, body, wide), PackageDecompressor.Decompress (Pack (compression, body, wide)));
	}

	[Fact]
	public void ReturnsAnythingElseUnchanged ()
	{
		var random = new byte[100];
		new Random (1).NextBytes (random);
		var loose = Pack (1, Body ());
		// Once shifted, the second chunk no longer starts right after the first.
		loose[Table + 24]++; // the second record's uncompressed offset
		foreach (var d in new[] { random, Pack (0, Body ()), loose })
			Assert.Same (d, PackageDecompressor.Decompress (d));
	}

	[Fact]
	public void ThrowsOnABrokenPackage ()
	{
		var zero = Pack (1, Body ());
		// The first record's compressed offset plus 4 skips the chunk tag.
		Array.Clear (zero, BitConverter.ToInt32 (zero, Table + 16) + 4, 4); // the first chunk's block size
		Assert.Equal ("bad chunk header", Assert.Throws<Exception> (() => PackageDecompressor.Decompress (zero)).Message);
		Assert.Equal ("compression 4", Assert.Throws<Exception> (() => PackageDecompressor.Decompress (Pack (4, Body ()))).Message);
	}
}
