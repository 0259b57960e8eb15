/*
 * Defines three user levels, numbered 10, 20 and 30 from Guest to Admin.
 */
namespace radiosTeszt
{
    public enum UserLevel
    {
        Guest = 10,
        Distrib = 20,
        Admin = 30
    }
}
