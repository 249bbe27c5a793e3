/*
 * Exposes Android resource identifiers through the inherited constants class and adds no members.
 */
namespace HydroPal
{
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
