/*
 * Turns a compressed package into its uncompressed bytes. When the signature, the compressed flag
 * or a plausible chunk table is missing, it returns the input untouched. Decompress finds the
 * flags through the header size and scans a bounded window for the chunk table. It then copies the
 * header and summary with the chunk count zeroed and appends each chunk's blocks, decoded through
 * DeflateStream or Lzo1x. Each chunk's table offset is checked against the growing output before
 * that chunk is written.
 */
using System;
using System.IO;
using System.IO.Compression;

public static class PackageDecompressor
{
	static uint U32 (byte[] d, int p) { return BitConverter.ToUInt32 (d, p); }
	static int I32 (byte[] d, int p) { return BitConverter.ToInt32 (d, p); }

	// SAFE: Decompress ONLY UE3-compressed packages.
	// Anything else returned unchanged so the game can't break.
	public static byte[] Decompress (byte[] d)
	{
		if (d.Length < 40 || U32 (d, 0) != 2653586369u) return d;
		int hs = I32 (d, 12);
		// A negative size counts two-byte units, so hs = -5 gives hp = 16 + 10 = 26, while hs = 7
		// gives 23.
		int hp = 16 + (hs < 0 ? -2 * hs : hs);
		uint flags = U32 (d, hp);
		if ((flags & 33554432u) == 0) return d; // not compressed
		// find the chunk table by scanning for a consistent
		// (compression flags, chunk count, chunk records) structure
		int tablePos = -1; int compression = 0; int numC = 0;
		// Candidates start 28 bytes past the flags and stay within 200 bytes of them and 16 bytes
		// short of the end; the first one that passes every check wins.
		for (int off = hp + 28; off < Math.Min (d.Length - 16, hp + 200); off++) {
			uint ci = U32 (d, off); uint count = U32 (d, off + 4);
			if (ci == 0 || ci == 1 || ci == 2 || ci == 4) {
				if (count < 4096 && (ci != 0 || count != 0)) {
					bool good = count > 0 && off + 8 + 16 * count <= d.Length;
					if (good) {
						for (int i = 0; i < count && good; i++) {
							var oo = U32 (d, off+8+16*i+4); var cc = U32 (d, off+8+16*i+8); var cs = U32 (d, off+8+16*i+12);
							if (!(cc>0 && cc<d.Length && cs>0 && cs<d.Length && oo<0x80000000)) good=false;
						}
						// Records must be contiguous in both output and file, so a chunk at 500 of
						// size 300 forces the next one to start at 800.
						if (good) { for (int i=0;i+1<count && good; i++){ int e=off+8+16*i, n=e+16; if (U32(d,n)!=U32(d,e)+U32(d,e+4) || U32(d,n+8)!=U32(d,e+8)+U32(d,e+12)) good=false; }
						 if (U32(d,off+16) < off+8+16L*count) good=false;}
						if (good) { tablePos = off; compression = (int)ci; numC = (int)count; break; }
					}
				}
			}
		}
		if (tablePos < 0) return d;
		int[] outOff = new int[numC]; int[] chunkOff = new int[numC];
		for (int i = 0; i < numC; i++) { outOff[i] = I32 (d, tablePos + 8 + 16*i); chunkOff[i] = I32 (d, tablePos + 8 + 16*i + 8); }
		int metaPos = tablePos + 8 + 16 * numC;
		int sufOff = chunkOff[0];
		if (sufOff < metaPos || sufOff > d.Length) throw new Exception ("bad package header");
		// rebuild: header, zeroed compression flags and chunk count, rest of summary, then chunks
		MemoryStream sb = new MemoryStream ();
		sb.Write (d, 0, tablePos);
		// Eight zero bytes replace the compression kind and chunk count, so the result describes
		// no chunks.
		sb.Write (new byte[8], 0, 8);
		sb.Write (d, metaPos, sufOff - metaPos);
		if (sb.Length != outOff[0]) throw new Exception ("bad package header");
		for (int i = 0; i < numC; i++) {
			if (sb.Length != outOff[i]) throw new Exception ("bad chunk table");
			int ocoff = chunkOff[i];
			if (ocoff < 0 || ocoff > d.Length - 16) throw new Exception ("bad chunk table");
			int blockSize = I32 (d, ocoff+4); int unpacked = I32 (d, ocoff+12);
			if (blockSize <= 0 || unpacked < 0) throw new Exception ("bad chunk header");
			// The block count rounds up: 300000 unpacked bytes in 131072-byte blocks gives 3
			// blocks.
			int nb = (int)(((long)unpacked + blockSize - 1) / blockSize);
			if ((long)ocoff + 16 + 8L * nb > d.Length) throw new Exception ("bad chunk header");
			// Block data follows the 16-byte chunk header and one 8-byte compressed/uncompressed
			// size pair per block.
			int pos = ocoff + 16 + 8 * nb;
			long left = unpacked;
			for (int b = 0; b < nb; b++) {
				int blen = I32 (d, ocoff+16+8*b);
				int ulen = I32 (d, ocoff+16+8*b+4);
				if (blen < 0 || ulen < 0 || ulen > blockSize || ulen > left || (long)pos + blen > d.Length) throw new Exception ("bad chunk block");
				if (compression == 1 && blen < 2) throw new Exception ("bad chunk block");
				left -= ulen;
				// Kind 2 goes through Lzo1x and kind 1 through DeflateStream after skipping two
				// bytes; any other kind, including 0 and 4 accepted by the scan, throws.
				if (compression == 2) { byte[] db = new byte[ulen]; Lzo1x (d, pos, blen, db, ulen); sb.Write (db, 0, ulen); }
					else if (compression == 1) { using (var ds = new DeflateStream (new MemoryStream (d, pos + 2, blen - 2), CompressionMode.Decompress)) { byte[] db = new byte[ulen]; int rd=0; while(rd<ulen){int c=ds.Read(db,rd,ulen-rd); if(c<=0)break; rd+=c;} sb.Write(db,0,ulen); } }
					else throw new Exception ("compression " + compression);
 				pos += blen;
			}
		}
		{
			byte[] outp = sb.ToArray ();
	// Rewrite package flags: clear compressed flag (0x02000000), keep rest
			{
				Array.Copy (BitConverter.GetBytes (flags & ~33554432u), 0, outp, hp, 4);
				return outp;
			}
		}
	}

	// LZO1X decompressor
	static void Lzo1x (byte[] src, int ip, int ilen, byte[] dst, int olen)
	{
		int op = 0;
		int t, m_pos;
		// state records the literals copied by the last instruction (0 to 3, or 4 after a long
		// run) and decides how a following opcode below 16 is read.
		int state = 0;
		int trail;
		if (ip < 0 || ilen <= 0 || (long)ip + ilen > src.Length || olen < 0 || olen > dst.Length) throw new Exception ("bad compressed block");
		// A first byte above 17 is an initial literal run of that value minus 17, so 20 copies 3
		// bytes.
		if (src[ip] > 17) {
			t = src[ip++] - 17;
			for (int k=0;k<t;k++) dst[op++] = src[ip++];
			state = t < 4 ? t : 4;
		}
		for (;;) {
			t = src[ip++];
			if (t < 16) {
				if (state == 0) {
					// Each zero byte adds 255, then 15 and the final byte are added, plus 3 more
					// on copy: t = 0 followed by 5 copies 23 bytes.
					if (t == 0) { while (src[ip] == 0) { t += 255; ip++; } t += 15 + src[ip++]; }
					for (int k=0;k<t+3;k++) dst[op++] = src[ip++];
					state = 4;
					continue;
				}
				trail = t & 3;
				if (state == 4) { m_pos = op - 0x801 - (t >> 2) - (src[ip++] << 2); dst[op]=dst[m_pos]; dst[op+1]=dst[m_pos+1]; dst[op+2]=dst[m_pos+2]; op+=3; }
					else { m_pos = op - 1 - (t >> 2) - (src[ip++] << 2); dst[op]=dst[m_pos]; dst[op+1]=dst[m_pos+1]; op+=2; }
			}
			else {
				if (t >= 64) { trail = t & 3; m_pos = op - 1 - ((t >> 2) & 7) - (src[ip++] << 3); t = (t >> 5) - 1 + 2; }
				else if (t >= 32) {
					t &= 31;
					if (t == 0) { while (src[ip] == 0) { t += 255; ip++; } t += 31 + src[ip++]; }
					trail = src[ip] & 3;
					m_pos = op - 1 - ((src[ip] >> 2) + (src[ip+1] << 6));
					ip += 2;
					t += 2;
				}
				else {
					m_pos = op - ((t & 8) << 11);
					t &= 7;
					if (t == 0) { while (src[ip] == 0) { t += 255; ip++; } t += 7 + src[ip++]; }
					trail = src[ip] & 3;
					m_pos -= (src[ip] >> 2) + (src[ip+1] << 6);
					ip += 2;
					// A zero distance in this form ends the stream; otherwise a 0x4000 base is
					// added.
					if (m_pos == op) return; // EOF
					m_pos -= 0x4000;
					t += 2;
				}
				for (int k=0;k<t;k++) dst[op++] = dst[m_pos++];
			}
			// The low two bits of the opcode or distance byte give up to three literals copied
			// after each match.
			for (int k=0;k<trail;k++) dst[op++] = src[ip++];
			state = trail;
		}
	}
}
