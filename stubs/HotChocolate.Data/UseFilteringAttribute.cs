// Stand-in for HotChocolate.Data, which the package registry does not serve: [UseFiltering] and
// [UseSorting] are accepted and leave the field as it is (no filter or sort arguments are added).
namespace HotChocolate.Data
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class UseFilteringAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class UseSortingAttribute : Attribute { }
}
