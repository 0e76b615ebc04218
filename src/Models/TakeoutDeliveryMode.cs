/*
 * Two takeout delivery modes, Npc or Dropoff; Npc is the default zero value.
 */
namespace CommercializationOfStardewValley.Models
{
    public enum TakeoutDeliveryMode
    {
        Npc,
        Dropoff
    }
}
