/*
 * Seven lowercase string codes for employee roles; None holds the literal text none rather than a
 * null or empty string.
 */
namespace CommercializationOfStardewValley.Models
{
    public static class EmployeeRoles
    {
        public const string Manager = "manager";
        public const string Restocker = "restocker";
        public const string Cashier = "cashier";
        public const string Guide = "guide";
        public const string Delivery = "delivery";
        public const string PetManager = "pet_manager";
        public const string None = "none";
    }
}
