/*
 * Base for CCP IF_DATA sub-nodes that are told apart by SubType, plus a pair type linking a source
 * with a raster. Type is always IF_DATA, and the Name shown is built from SubType rather than
 * stored.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using static bravelia.ASAP2.Properties.Resources;
using bravelia.Helpers;

namespace bravelia.ASAP2.CCP
{
    public abstract class A2LCCP_NAMEDNODE : A2LCCP_NODE
    {
        protected A2LCCP_NAMEDNODE(A2LNODE parent, int startLine, int endLine, A2LType subType) : base(startLine)
        {
            Parent = parent;
            // Type is fixed to IF_DATA whatever subType is passed; the specific kind lives only in
            // SubType.
            Type = A2LType.IF_DATA;
            EndLine = endLine;
            SubType = subType;
        }

        [XmlAttribute]
        [Category("Data")]
        [Description("The unique name of the A2LCCP_NAMEDNODE.")]
        [ReadOnly(true)]
        public override sealed string Name { get => "ASAP1B_CCP " + SubType.ToString(); set => base.Name = value; }

        [XmlAttribute]
        [Category("Data")]
        public A2LType SubType { get; set; }

    }


    public struct SourceAndRaster
    {
        public A2LCCP_SOURCE Source;
        public A2LCCP_RASTER Raster;

        public SourceAndRaster(A2LCCP_SOURCE source, A2LCCP_RASTER raster)
        {
            Source = source;
            Raster = raster;
        }
    }
}
