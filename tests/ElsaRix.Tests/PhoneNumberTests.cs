/*
 * Checks that PhoneNumber.TryCreate parses a number in a default region to E.164 form and a
 * display form, or returns an error.
 */
using ElsaRix.Types;
using Xunit;

namespace ElsaRix.Tests
{
    public class PhoneNumberTests
    {
        [Fact]
        public void TryCreateGivesE164InTheDefaultRegionOrAnError()
        {
            var (phone, error, pretty) = PhoneNumber.TryCreate("(201) 555-0123", "US");
            Assert.Null(error);
            Assert.Equal("+12015550123", phone.E164);
            Assert.Equal("+1 201-555-0123", pretty);

            // A number with its own + country code keeps that country even when the default region
            // is US.
            Assert.Equal("+442079460958", PhoneNumber.TryCreate("+44 20 7946 0958", "US").Item1.E164);
            // Too few digits and text without digits each return a non-null error.
            Assert.NotNull(PhoneNumber.TryCreate("12", "US").Item2);
            Assert.NotNull(PhoneNumber.TryCreate("call me", "US").Item2);
        }
    }
}
