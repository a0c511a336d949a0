/*
 * MDF block holding dependencies, built from a long-keyed block map.
 */
namespace bravelia.MDF
{
    using System.Collections.Generic;

    public interface IDependencyBlock:IMDFBlock
    {
        List<DependencyType> Dependencies { get; }
        void createDependencies(IDictionary<long, IMDFBlock> references);
    }

}
