/*
 * Two path domains, Indoor or Outdoor; Indoor is the default zero value.
 */
namespace CommercializationOfStardewValley.Services
{
    public enum CustomerPathDomain
    {
        Indoor,
        Outdoor
    }
}
