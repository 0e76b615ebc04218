/*
 * Enumerates sixteen item categories, with General last; integer values count up from zero in
 * declaration order, so reordering changes them.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum CosItemCategory
    {
        Vegetable,
        Fruit,
        Food,
        Flower,
        Fish,
        Artisan,
        AnimalProduct,
        Mineral,
        Artifact,
        Weapon,
        Clothing,
        Book,
        Forage,
        Dangerous,
        Entertainment,
        General
    }
}
