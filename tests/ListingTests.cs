using System.IO;
using System.Linq;
using SolveAPI.Entities;
using Xunit;

namespace SolveBL.Tests
{
    public class ListingTests
    {
        [Fact]
        public void CategoriesListTheShippedCategoriesEachWithNotListedHere()
        {
            using (TestHome home = new TestHome())
            {
                TroubleshooterCategory[] categories = home.Solve.GetCategories();

                Assert.Equal(new[] { "Input", "Storage", "Applications", "Network", "System", "Touch" }, categories.Select(c => c.Name));
                foreach (TroubleshooterCategory category in categories)
                {
                    TroubleshooterEntity item = home.Solve.GetEntitiesForCategory(category).Single();
                    Assert.Equal("My problem is not listed here", item.Name);
                    Assert.Equal("NoListed|" + category.Name, item.Action);
                }
            }
        }
    }
}
