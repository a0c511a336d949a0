using System;
using System.Collections.Generic;
using System.IO;

namespace bravelia.MDF
{
  #region WriteRawDataEventArgs

  /// <summary>
  /// MDF Write Raw Data Event Arguments.
  /// </summary>
  public sealed class WriteRawDataEventArgs : EventArgs
  {
    /// <summary>
    /// MDF data block.
    /// </summary>
    public readonly IMDFBlock Block;

    /// <summary>
    /// Binary writer instance.
    /// </summary>
    public readonly BinaryWriter Bw;

    internal WriteRawDataEventArgs(IMDFBlock block, BinaryWriter bw)
    {
      this.Block = block; this.Bw = bw;
    }
  }

  #endregion

  #region Annotation

  /// <summary>
  /// Annotation struct.
  /// </summary>
  public struct Annotation
  {
    /// <summary>
    /// Timestamp in [s]
    /// </summary>
		public double Timestamp;
    /// <summary>
    /// Annotation comment.
    /// </summary>
		public string Text;

    /// <summary>
    /// Initializes a new instance of the <see cref="Annotation"/> struct.
    /// </summary>
    /// <param name="timestamp">Timestamp in [s].</param>
    /// <param name="text">comment.</param>
    public Annotation(double timestamp, string text)
    {
      this.Timestamp = timestamp; this.Text = text;
    }
  }

  /// <summary>
  /// List of annotation objects.
  /// </summary>
  public sealed class AnnotationList : List<Annotation>
  {
    /// <summary>
    /// Longest text plus one byte for the zero terminator. It only grows as items are added.
    /// </summary>
    int _maxLength;
    /// <summary>
    /// Gets the maximum length.
    /// </summary>
    /// <value>The maximum length.</value>
    public int MaxLength
    {
      get { return this._maxLength; }
      private set { this._maxLength = value; }
    }

    /// <summary>
    /// Adds the specified annotation.
    /// </summary>
    /// <param name="annotation"><see cref="Annotation"/></param>
    public new void Add(Annotation annotation)
    {
      // Only Add updates MaxLength. Items added through AddRange, Insert or the indexer don't
      // change it. A null Text throws here.
      this.MaxLength = Math.Max(this.MaxLength, annotation.Text.Length + 1);
      base.Add(annotation);
    }

    /// <summary>
    /// Sorts the list in place, so the caller's order is lost. Each record is an 8-byte timestamp
    /// followed by a text field of MaxLength bytes.
    /// </summary>
    internal void Write(BinaryWriter bw)
    {
      // 6.2.4.6 Sorted Event List
      // Events in the grouping event list must be sorted by increasing event timestamps as printed in the
      // text variables
      this.Sort((x, y) => x.Timestamp.CompareTo(y.Timestamp));
      // An empty list writes nothing.
      foreach (Annotation a in this)
      {
        bw.Write(a.Timestamp);
        // Strings in MDF are zero terminated !
        byte[] b;
        // All text fields share the width MaxLength, so records are fixed-length. For example,
        // texts "ab" and "abcd" give MaxLength 5, so each record is 8+5 bytes.
        MDFHelper.getUTC8Bytes(out b, _maxLength, a.Text, true);
        bw.Write(b);
      }
    }
  }

  #endregion
}

namespace bravelia.MDF
{
  /// <summary>
  /// Block ids and sizes of the version 4 channel block and the blocks it links to.
  /// </summary>
  public static class MDF4
  {
    public static class Ch
    {
      public const string CA = "CA";
    }

    public static class CN
    {
      public const string Id = "CN";
      /// <summary>
      /// Header, 8 links and the fixed data section.
      /// </summary>
      public const long SizeFixedLinks = 160;
      public const int MinLinks = 8;
      public const string DataTable = "SD";
      public const string DataList = "HL";
      public const string Data = "DL";
      public const string DataZipped = "DZ";
    }
  }
}
