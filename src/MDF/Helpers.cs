/*
 * Reads and writes MDF data: string/byte conversion, channel sorting, conversion-parameter
 * normalization, and temp-file streaming with optional zlib compression. DataReader either opens
 * an existing file or gathers raw, deflated or transposed block payloads into a temp file through
 * Add calls, then reopens that file through createReader for reading. DataStream appends
 * timestamped records to its own temp file, and close optionally compresses it through
 * DataReader.CompressToStream, swapping in the compressed file. Both classes delete their temp
 * files on Dispose.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using bravelia.Helpers;
using bravelia.MDF.V3;
using bravelia.MDF.V4;

namespace bravelia.MDF {

  internal static class MDFHelper {

    internal const long HEADER_POS = 64;

    internal static readonly double[] LINEAR_IDENTITY = { 0d, 1d };
    internal static readonly double[] RAT_IDENTITY = { 0d, 1d, 0d, 0d, 0d, 1d };

    internal static string getString(ref byte[] valArray) {
      return getString(ref valArray, Encoding.Default);
    }

    /// <summary>
    /// new char[1] holds a single '\0', so only NUL padding is trimmed from both ends; a null array
    /// gives an empty string.
    /// </summary>
    internal static string getString(ref byte[] valArray, Encoding encoding) {
      if (valArray != null)
        return encoding.GetString(valArray).Trim(new char[1]);
      else
        return string.Empty;
    }

    /// <summary>
    /// The buffer starts zero-filled, and when preserveTermination is set at most maxLen-1 bytes
    /// are copied, so the last byte stays 0: "abc" with maxLen 3 becomes "ab\0".
    /// </summary>
    internal static void createArrayFromString(out byte[] target, int maxLen, string text, bool preserveTermination = true) {
      target = new byte[maxLen];
      if (!string.IsNullOrEmpty(text))
        Buffer.BlockCopy(Encoding.Default.GetBytes(text), 0, target, 0, Math.Min(text.Length, preserveTermination ? maxLen - 1 : maxLen));
    }

    /// <summary>
    /// A comparison for sorting: a master or virtual master channel on either side decides the
    /// order before names are compared, with x checked first.
    /// </summary>
    internal static int sortByMasterThenName(ICNBLOCK x, ICNBLOCK y) {
      if (x == y)
        return 0;
      if (x.ChannelType == ChannelType.Master || x.ChannelType == ChannelType.VirtualMaster)
        return -1;
      if (y.ChannelType == ChannelType.Master || y.ChannelType == ChannelType.VirtualMaster)
        return 1;

      return x.Name.CompareTo(y.Name);
    }

    /// <summary>
    /// Reads count consecutive doubles from the reader's current position.
    /// </summary>
    internal static double[] getCCParameters(BinaryReader br, int count, ConversionType conversion) {

      var res = new double[count];
      for (int i = 0; i < count; ++i)
        res[i] = br.ReadDouble();
      return getCCParameters(res, conversion);
    }

    /// <summary>
    /// Identity sets return the shared static array instead of the input. Rational parameters are
    /// copied first, so the caller's array is not changed. Each nonzero value then becomes its
    /// reciprocal, except index 2, which is negated, and zeros stay zero. Example: {0,2,4,0,0,1}
    /// becomes {0,0.5,-4,0,0,1}.
    /// </summary>
    internal static double[] getCCParameters(double[] Params, ConversionType conversion) {

      switch (conversion) {
        case ConversionType.ParametricLinear:
          if (Enumerable.SequenceEqual(Params, LINEAR_IDENTITY))
            return LINEAR_IDENTITY;
          break;
        case ConversionType.Rational:
          if (Enumerable.SequenceEqual(Params, RAT_IDENTITY))
            return RAT_IDENTITY;
          double[] tmp = Params;
          Params = new double[Params.Length];
          // Buffer.ByteLength counts bytes, eight per double, so the whole array is copied.
          Buffer.BlockCopy(tmp, 0, Params, 0, Buffer.ByteLength(tmp));
          // invert formula
          for (int i = 0; i < Params.Length; ++i) {
            if (Params[i] != 0)
              Params[i] = i == 2 ? -Params[i] : 1d / Params[i];
          }
          break;
      }

      return Params;

    }

    internal static DateTime Epoch = new DateTime(1970, 1, 1);

    internal static void getUTC8Bytes(out byte[] target, int maxLen, string text, bool preserveTermination = true) =>
      createArrayFromString(out target, maxLen, text, preserveTermination);

    internal static string fromUTC8String(byte[] valArray) => getString(ref valArray);
  }

  internal sealed class DataReader : IDisposable {
    internal System.IO.BinaryReader Reader { get; private set; }
    private System.IO.MemoryMappedFiles.MemoryMappedFile mMMFile;
    private string mTempFile;
    private Stream mDecompressedStream;

    internal DataReader(string filename, bool tryMemoryMapped = true) {
      Reader = createReader(filename, tryMemoryMapped);
    }

    /// <summary>
    /// Write mode: Add calls append to a new temp file, and createReader must follow before Reader
    /// is usable.
    /// </summary>
    internal DataReader() {
      mTempFile = Path.GetTempFileName();
      mDecompressedStream = new FileStream(mTempFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024 * 4);
    }

    internal long Position {
      get { return Reader.BaseStream.Position; }
      set { Reader.BaseStream.Position = value; }
    }

    internal void Add(DZBLOCKV4 dzBlock, byte[] compressedData) {
      DecompressToFile(dzBlock, compressedData, mDecompressedStream);
    }

    internal void Add(byte[] record) {
      mDecompressedStream.Write(record, 0, record.Length);
    }

    /// <summary>
    /// Copies dtBlock.Size bytes from br's current position in 64 KB chunks; remaining actually
    /// counts the bytes already copied. Example: a Size of 150000 gives chunks of 65536, 65536 and
    /// 18928.
    /// </summary>
    internal void Add(DTBLOCKV4 dtBlock, BinaryReader br) {
      int bufferSize = 1024 * 64;
      long remaining = 0;
      while (dtBlock.Size > remaining) {
        int count = (int)Math.Min(dtBlock.Size - remaining, bufferSize);
        byte[] data = br.ReadBytes(count);
        mDecompressedStream.Write(data, 0, count);
        remaining += count;
      }
    }

    /// <summary>
    /// Disposing the write stream closes the temp file before it is reopened for reading. Any Add
    /// after this point finds a null stream.
    /// </summary>
    internal void createReader(bool tryMemoryMapped = true) {
      mDecompressedStream.Dispose();
      mDecompressedStream = null;
      Reader = createReader(mTempFile, tryMemoryMapped);
    }

    /// <summary>
    /// The memory-mapped path stores the mapping in mMMFile so that Dispose can release it; the
    /// fallback uses a tiny 8-byte buffer with a random-access hint.
    /// </summary>
    private System.IO.BinaryReader createReader(string filename, bool tryMemoryMapped = true) {
      return new System.IO.BinaryReader(tryMemoryMapped ?
        Extensions.tryGetMemoryMappedStream(filename, ref mMMFile) :
        new System.IO.FileStream(filename, System.IO.FileMode.Open, FileAccess.Read, FileShare.None, 8, FileOptions.RandomAccess));
    }

    public void Dispose() {
      Reader?.Dispose();
      Reader = null;
      mMMFile?.Dispose();
      mMMFile = null;
      mDecompressedStream?.Dispose();
      mDecompressedStream = null;
      if (!string.IsNullOrEmpty(mTempFile) && File.Exists(mTempFile))
        File.Delete(mTempFile);
    }

    /// <summary>
    /// Treats the first nc*mc bytes as mc rows of nc bytes and writes them column by column. With
    /// nc=2 and mc=3, a0 a1 b0 b1 c0 c1 becomes a0 b0 c0 a1 b1 c1. Trailing bytes past nc*mc are
    /// copied unchanged.
    /// </summary>
    private static void transpose(ref byte[] dataIn, uint nc, uint mc, Stream targetStream) {
      for (uint i = 0; i < nc; i++)
        for (uint j = 0; j < mc; j++)
          targetStream.WriteByte(dataIn[j * nc + i]);

      int curSize = (int)(nc * mc);
      if (dataIn.Length > curSize)
        targetStream.Write(dataIn, curSize, dataIn.Length - curSize);
    }

    /// <summary>
    /// Skips the zlib header and inflates the raw deflate data after it. A ZipType other than the
    /// two handled cases writes nothing.
    /// </summary>
    internal static void DecompressToFile(DZBLOCKV4 dzBlock, byte[] data, Stream targetStream) {

      int headerLen = Constants.ZLIB_HEADER.Length;
      using (MemoryStream ms = new MemoryStream(data, headerLen, data.Length - headerLen)) {
        using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress)) {
          switch (dzBlock.ZipType) {
            case ZipType.TransposeAndDeflate:
              using (MemoryStream tms = new MemoryStream()) {
                ds.CopyTo(tms);
                tms.Position = 0;
                using (BinaryReader tbr = new BinaryReader(tms)) {
                  byte[] raw = tbr.ReadBytes((int)tms.Length);
                  // Rows and columns are swapped relative to CompressToStream (nc =
                  // Size/ZipParameter, mc = ZipParameter), which undoes the transposition applied
                  // when writing.
                  transpose(ref raw, (uint)(dzBlock.Size / dzBlock.ZipParameter), dzBlock.ZipParameter, targetStream);
                  break;
                }
              }

            case ZipType.Deflate:
              ds.CopyTo(targetStream);
              break;
          }
        }
      }
    }

    #region write

    private static byte[] compress(byte[] uncompressed) {
      using (var ms = new MemoryStream()) {
        using (var ds = new DeflateStream(ms, CompressionMode.Compress)) {
          ds.Write(uncompressed, 0, uncompressed.Length);
          // Closing the DeflateStream flushes the final block into ms before ToArray.
          ds.Close();
          return ms.ToArray();
        }
      }
    }

    /// <summary>
    /// Adler-32 as used by zlib: a starts at 1 and b at 0, and the result packs b into the high 16
    /// bits and a into the low 16 bits.
    /// </summary>
    private sealed class Adler32Computer {
      private const int Modulus = 65521; //largest prime number less than 65536

      private int a = 1;
      private int b;

      public int Checksum {
        get {
          return b * 65536 + a;
        }
      }

      public void Update(byte[] data, int offset, int length) {
        for (int i = 0; i < length; ++i) {
          a = (a + data[offset + i]) % Modulus;
          b = (b + a) % Modulus;
        }
      }
    }

    /// <summary>
    /// Builds a zlib stream in memory: header, deflate data, then a big-endian Adler-32 of the
    /// bytes that were deflated. The whole source file is read at once, so its writer must already
    /// be closed, because it was opened with FileShare.None.
    /// </summary>
    internal static MemoryStream CompressToStream(DataStream stream, ZipType zipType, uint zipParameter) {

      MemoryStream ms = new MemoryStream();
      ms.Write(Constants.ZLIB_HEADER, 0, Constants.ZLIB_HEADER.Length); // add zlib header
      using (FileStream fstream = new FileStream(stream.Filename, FileMode.Open, FileAccess.Read, FileShare.None)) {
        byte[] data = new byte[fstream.Length];
        fstream.Read(data, 0, data.Length);
        switch (zipType) {
          case ZipType.TransposeAndDeflate:
            MemoryStream tms = new MemoryStream();
            transpose(ref data, zipParameter, (uint)(data.Length / zipParameter), tms);
            tms.Position = 0;
            // Overwrites data with the transposed bytes, so both compression and the checksum use
            // the transposed order.
            tms.Read(data, 0, data.Length);
            break;
        }
        byte[] compressed = compress(data);

        ms.Write(compressed, 0, compressed.Length); // add deflated data
        Adler32Computer adler = new Adler32Computer();
        adler.Update(data, 0, data.Length);
        uint adlerInt = (uint)adler.Checksum;
        ms.WriteByte((byte)(adlerInt >> 0x18));
        ms.WriteByte((byte)(adlerInt >> 0x10));
        ms.WriteByte((byte)(adlerInt >> 8));
        ms.WriteByte((byte)adlerInt);

        // Rewound so the caller can copy the stream from the start.
        ms.Position = 0;
        return ms;
      }

    }

    #endregion
  }

  /// <summary>
  /// Each record is an 8-byte timestamp followed by size payload bytes.
  /// </summary>
  internal sealed class DataStream : IDisposable {
    private BinaryWriter mBw;

    public DataStream(ZipType zipType = ZipType.None, uint zipParameter = 0) {
      Filename = Path.GetTempFileName();
      ZipType = zipType;
      ZipParameter = zipParameter;
      mBw = new BinaryWriter(new FileStream(Filename, FileMode.Create, FileAccess.Write, FileShare.None));
    }

    /// <summary>
    /// Only the compression settings are taken from src, not its data.
    /// </summary>
    public DataStream(DataStream src) {
      Filename = Path.GetTempFileName();
      ZipType = src.ZipType;
      ZipParameter = src.ZipParameter;
      mBw = new BinaryWriter(new FileStream(Filename, FileMode.Create, FileAccess.Write, FileShare.None));
    }

    public ZipType ZipType { get; }
    public uint ZipParameter { get; }
    public string Filename { get; private set; }
    public long UncompressedSize { get; private set; }
    public bool Done { get; private set; }
    public long Size {
      get { return mBw.BaseStream.Position; }
    }

    public void addData(double timeStamp, byte[] data, int size) {
      mBw.Write(timeStamp);
      mBw.Write(data, 0, size);
    }

    /// <summary>
    /// Runs inline or on the thread pool. It writes the compressed stream to a new temp file,
    /// deletes the uncompressed file and points Filename at the result. Exceptions are swallowed,
    /// which can leave Filename at the uncompressed file, and Done is set in every case.
    /// </summary>
    private void createCompressedFile(object state) {
      lock (mBw) {
        try {
          string tFile = Path.GetTempFileName();
          using (var br = new BinaryWriter(new FileStream(tFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))) {
            DataReader.CompressToStream(this, ZipType, ZipParameter).CopyTo(br.BaseStream, 1024 * 1024);
          }
          try { File.Delete(Filename); }
          catch { }
          Filename = tFile;
        }
        catch { }
        finally {
          Done = true;
        }
      }
    }

    /// <summary>
    /// UncompressedSize is captured before the writer closes. With writeAsync, Done turns true only
    /// when the worker finishes, so callers check Done before using Filename.
    /// </summary>
    public void close(bool writeAsync = false) {
      lock (mBw) {
        if (Done)
          return;
        mBw.Flush();
        UncompressedSize = mBw.BaseStream.Position;
        mBw.Close();
        if (ZipType != ZipType.None) {
          if (writeAsync)
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(createCompressedFile));
          else
            createCompressedFile(null);
        }
        else
          Done = true;
      }
    }

    public void Dispose() {
      try {
        // Locking mBw waits for a running compression before the temp file is deleted.
        lock (mBw)
          mBw.Close();
        if (File.Exists(Filename))
          File.Delete(Filename);
      }
      catch { }
    }
  }
}
