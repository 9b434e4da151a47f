/// <summary>
/// Lists three kinds of store item, numbered from zero in order.
/// </summary>
public enum eStoreItemType
{
	kGoldCubes,
	kBlueCubes,
	kEnergy
}
