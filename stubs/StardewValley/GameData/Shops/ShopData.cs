// Stand-in for the game (StardewValley): the data of a shop and of an entry of its stock (the mod only passes them along).
namespace StardewValley.GameData.Shops;

public class ShopData
{
}

public class ShopItemData
{
}
