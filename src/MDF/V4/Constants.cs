namespace bravelia.MDF.V4
{
}
