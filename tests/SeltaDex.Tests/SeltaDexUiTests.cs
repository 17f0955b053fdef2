/*
 * Covers two view-model pieces: GroupSort, the comparer that orders result rows on one named
 * property, and TreeViewVewModel, the checkbox tree over linked documents. Sorting keeps summary
 * rows at the end in both directions, comparing doubles as numbers and strings as text. The tree
 * pushes checks down to children and up to parents as a three-state value. Only Apply copies the
 * checks back to each LinkDocument's UseInCalculations.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SeltaDex.ViewModels;
using Xunit;

namespace SeltaDex.Tests
{
    public class GroupSortTests
    {
        /// <summary>
        /// Only the property value and the IsSummary flag matter to the comparer here.
        /// </summary>
        private static Record Row(object tons, bool isSummary = false)
        {
            return new Record("", "", 1, 1, true, true, new[] { new Property("tons CO₂e", tons) }) { IsSummary = isSummary };
        }

        private static List<object> Sorted(ListSortDirection direction, params Record[] records)
        {
            var list = records.ToList();
            var sort = new GroupSort { PropertyName = "tons CO₂e", SortDirection = direction };
            list.Sort((a, b) => sort.Compare(a, b));
            // Summary rows are reported as sum so that the expected lists read in display order.
            return list.Select(r => r.IsSummary ? "sum" : r.Properties[0].Value).ToList();
        }

        [Fact]
        public void SummaryRowsStayLastAndNumbersCompareAsNumbers()
        {
            var rows = new[] { Row("sum", true), Row(10.0), Row(9.0), Row(100.0) };

            Assert.Equal(new object[] { 9.0, 10.0, 100.0, "sum" }, Sorted(ListSortDirection.Ascending, rows));
            // Reversing the direction reverses the numeric order, but the summary row still comes
            // last.
            Assert.Equal(new object[] { 100.0, 10.0, 9.0, "sum" }, Sorted(ListSortDirection.Descending, rows));
        }

        [Fact]
        public void TextComparesAsText()
        {
            // Strings compare as text, character by character, so 10 sorts before 9.
            Assert.Equal(new object[] { "10", "9", "abc" }, Sorted(ListSortDirection.Ascending, Row("abc"), Row("9"), Row("10")));
        }
    }

    public class LinkTreeTests
    {
        /// <summary>
        /// Host links Structure and Site, and Structure in turn links Rebar, giving a tree two
        /// levels deep under the root.
        /// </summary>
        private static LinkDocument Host(out LinkDocument structure, out LinkDocument nested, out LinkDocument site)
        {
            var host = new LinkDocument("Host", true);
            structure = new LinkDocument("Structure", true);
            nested = new LinkDocument("Rebar", true);
            site = new LinkDocument("Site", false);
            structure.LinkedDocuments.Add(nested);
            host.LinkedDocuments.Add(structure);
            host.LinkedDocuments.Add(site);
            return host;
        }

        [Fact]
        public void ChecksFollowChildrenAndParentsAndApplyWritesThem()
        {
            var tree = new TreeViewVewModel(Host(out var structure, out var nested, out var site));
            var structureItem = tree.Root.Children[0];
            var nestedItem = structureItem.Children[0];
            Assert.False(tree.Root.IsChecked);

            nestedItem.IsChecked = true;
            Assert.True(structureItem.IsChecked);
            // Checking the only child checks Structure too. Root also has an unchecked Site, so it
            // reports null for a mixed state.
            Assert.Null(tree.Root.IsChecked);

            tree.Root.IsChecked = true;
            Assert.True(tree.Root.Children[1].IsChecked);
            // Unchecking a parent clears all of its descendants.
            structureItem.IsChecked = false;
            Assert.False(nestedItem.IsChecked);
            Assert.Null(tree.Root.IsChecked);

            tree.Apply();
            // Structure and Rebar end up false and Site true, matching the last checks made before
            // Apply.
            Assert.Equal(new[] { false, false, true }, new[] { structure, nested, site }.Select(d => d.UseInCalculations));
        }
    }
}
