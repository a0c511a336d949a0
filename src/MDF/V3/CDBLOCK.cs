/*
 * Reads a channel dependency block: a type, then a count of 12 byte link triples (DG, CG, CN),
 * then any trailing bytes. The triples go into two lists. createDependencies resolves one list
 * against the loaded blocks and drops entries that fail to connect. writeBlock writes the other
 * list and the trailing bytes back as read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Channel dependency block: dependency type and N (DG, CG, CN) links, resolved after loading.
    /// </summary>
    public sealed class CDBLOCK : BLOCKBASE, IDependencyBlock
    {
        private readonly List<DependencyType> dependencies = new List<DependencyType>();
        private readonly List<DependencyType> links = new List<DependencyType>();
        private readonly byte[] dimensions;

        internal CDBLOCK(BinaryReader br)
        {
            readData(br);
            Type = br.ReadUInt16();
            ushort count = br.ReadUInt16();
            // Each triple is three 32 bit links, 12 bytes.
            for (int i = 0; i < count; i++)
                links.Add(new DependencyType(br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32()));
            // The copy keeps links whole while createDependencies removes entries from
            // dependencies. The trailing size is BlockSize minus 8 (4 header, 2 type, 2 count)
            // minus 12 per triple: size 32 with 2 triples leaves 0 bytes.
            dependencies.AddRange(links);
            // dependency types from 256 on append their dimension sizes
            dimensions = br.ReadBytes((int)BlockSize - 8 - count * 12);
        }

        [Category("Data")]
        public ushort Type { get; }

        [Category("Data")]
        public List<DependencyType> Dependencies => dependencies;

        void IDependencyBlock.createDependencies(IDictionary<long, IMDFBlock> references)
        {
            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = Dependencies.Count - 1; i >= 0; i--)
            {
                if (!Dependencies[i].Connect(references))
                    Dependencies.RemoveAt(i);
            }
        }

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long start = base.writeBlock(bw, isLast);
            bw.Write(Type);
            bw.Write((ushort)links.Count);
            foreach (var link in links)
            {
                bw.Write((uint)link.LinkDG);
                bw.Write((uint)link.LinkCG);
                bw.Write((uint)link.LinkCN);
            }
            bw.Write(dimensions);
            return start;
        }
    }
}
