/*
 * Declares an empty class with no members and no table mapping.
 */
namespace ConnectionApp.Server.Models.Tables
{
    public class PhysicalElementPropertyInfo
    {
    }
}
