using System;

namespace bravelia.MDF
{
  #region DependencyType

  /// <summary>
  /// ChannelDependency Type
  /// </summary>
  [System.ComponentModel.TypeConverter(typeof(System.ComponentModel.ExpandableObjectConverter))]
  public sealed class DependencyType
  {
    #region Members

    /// <summary>
    /// File offsets of the data group, channel group and channel blocks; they are fixed at
    /// construction and resolved by Connect.
    /// </summary>
    readonly long linkDG, linkCG, linkCN;
    /// <summary>
    /// Stays null until Connect finds a matching block.
    /// </summary>
    IDGBLOCK _dataGroup;
    ICGBLOCK _channelGroup;
    ICNBLOCK _channel;

    #endregion

    #region Constructor(s)

    /// <summary>
    /// Initializes a new instance of the <see cref="DependencyType"/> class.
    /// </summary>
    /// <param name="linkDG">The LinkDG.</param>
    /// <param name="linkCG">The LinkCG.</param>
    /// <param name="linkCN">The LinkCN.</param>
    public DependencyType(long linkDG, long linkCG, long linkCN)
    {
      this.linkDG = linkDG;
      this.linkCG = linkCG;
      this.linkCN = linkCN;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the link DG.
    /// </summary>
    /// <value>The link DG.</value>
    public long LinkDG
    {
      get { return this.linkDG; }
    }

    /// <summary>
    /// Gets the link CG.
    /// </summary>
    /// <value>The link CG.</value>
    public long LinkCG
    {
      get { return this.linkCG; }
    }

    /// <summary>
    /// Gets the link CN.
    /// </summary>
    /// <value>The link CN.</value>
    public long LinkCN
    {
      get { return this.linkCN; }
    }

    /// <summary>
    /// Gets the Data Group.
    /// </summary>
    /// <value>The Data Group.</value>
    public IDGBLOCK DataGroup
    {
      get { return this._dataGroup; }
      private set { this._dataGroup = value; }
    }

    /// <summary>
    /// Gets the Channel Group.
    /// </summary>
    /// <value>The Channel Group.</value>
    public ICGBLOCK ChannelGroup
    {
      get { return this._channelGroup; }
      private set { this._channelGroup = value; }
    }

    /// <summary>
    /// Gets the Channel.
    /// </summary>
    /// <value>The Channel.</value>
    public ICNBLOCK Channel
    {
      get { return this._channel; }
      private set { this._channel = value; }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Resolves each link in the order data group, channel group, then channel. It returns false at
    /// the first link that is missing or has the wrong block type.
    /// </summary>
    internal bool Connect(System.Collections.Generic.IDictionary<long, IMDFBlock> blocks)
    {
      // Find associated Data Group
      IMDFBlock b;
      // A found block of the wrong type counts as a failed link, the same as a missing key.
      if (!blocks.TryGetValue(this.LinkDG, out b) || !(b is IDGBLOCK))
        return false;
      else
        this.DataGroup = (IDGBLOCK)b;

      // Find associated Channel Group
      if (!blocks.TryGetValue(this.LinkCG, out b) || !(b is ICGBLOCK))
        return false;
      // If the channel lookup below fails, DataGroup and ChannelGroup keep the values set so far.
      this.ChannelGroup = (ICGBLOCK)b;

      // Find associated Source Block (Channel)
      if (!blocks.TryGetValue(this.LinkCN, out b) || !(b is ICNBLOCK))
        return false;
      this.Channel = (ICNBLOCK)b;
      // Only here are all three references set from this call.
      return true;
    }

    #endregion
  }

  #endregion
}
