using System;
using System.Linq;
using Xunit;

namespace Miqat.Tests
{
    public class OfficialTests : Fresh
    {
        [Fact]
        public void TablesCoverEverySaudiCityOverTheWholeRange()
        {
            Assert.Equal(new DateTime(2026, 1, 1), Official.First);
            Assert.Equal(new DateTime(2028, 12, 31), Official.Last);
            // First and Last are both inclusive. Every Saudi city must have a row on each.
            var m = new int[6];
            Assert.All(Cities.Find("السعودية").Cities, c =>
                Assert.True(Official.TryGet(c.Id, Official.First, m) && Official.TryGet(c.Id, Official.Last, m), c.Name));
        }

        [Theory]
        [InlineData("تيماء", "2026-12-01", 90)]
        [InlineData("مكة المكرمة", "2027-02-20", 120)]   // Ramadan
        public void ChosenSaudiCityTakesItsTable(string city, string date, int ishaAfterMaghrib)
        {
            Use(city);
            var d = DateTime.Parse(date);
            var m = new int[6];
            Assert.True(Official.TryGet(Store.S.CityId, d, m));
            Assert.Equal(Source.Bundled, Schedule.SourceOf(d));
            // Table entries are minutes after local midnight, e.g. 330 becomes 05:30.
            Assert.Equal(string.Join(" ", m.Select(x => d.AddMinutes(x).ToString("HH:mm"))), Day(d));
            Assert.Equal(ishaAfterMaghrib, m[5] - m[4]);
        }

        [Fact]
        public void ComputedAfterTheLastDayAndForHanafi()
        {
            Use("تيماء");
            var last = Official.Last;
            Assert.Equal(Source.Bundled, Schedule.SourceOf(last));
            Assert.Equal(Source.Computed, Schedule.SourceOf(last.AddDays(1)));
            Store.S.Asr = "hanafi"; Schedule.Reset();
            // Hanafi is always computed, even inside the table range.
            Assert.Equal(Source.Computed, Schedule.SourceOf(last));
        }
    }
}
