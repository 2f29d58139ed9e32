/*
 * Checks how error ids convert between an enum member, the text "Facility.Member" and an int. It
 * also checks how AlbeRoResponse stores an error id and prints it.
 */
using System;
using ExtensionClient;
using ExtensionClient.ErrorIds;
using Xunit;

namespace Security.Tests
{
    public class ExtensionClientTests
    {
        [Fact]
        public void ErrorIdRoundTripsThroughIntAndString()
        {
            Enum id = "ManagedSystems.SystemNotManaged".ToErrorId();

            Assert.Equal(ManagedSystems.SystemNotManaged, id);
            // ManagedSystems.SystemNotManaged maps to 4102 as an int, and FromInt maps 4102 back
            // to the same member.
            Assert.Equal(4102, id.ToInt());
            Assert.Equal(ManagedSystems.SystemNotManaged, ErrorIdUtils.FromInt(4102));
            Assert.Equal("ManagedSystems.SystemNotManaged", id.ToErrorString());
        }

        [Theory]
        [InlineData("NoSuchFacility.SystemNotManaged")]
        [InlineData("ManagedSystems")]
        [InlineData("ManagedSystems.NoSuchMember")]
        public void FromStringThrowsAndToErrorIdSwallows(string text)
        {
            Assert.Throws<InvalidErrorIdException>(() => ErrorIdUtils.FromString(text));
            // Each text is refused: an unknown facility, a facility with no member, and an unknown
            // member. FromString throws InvalidErrorIdException for them, while the ToErrorId
            // extension returns null.
            Assert.Null(text.ToErrorId());
        }

        [Fact]
        public void FromIntOfUnknownFacilityThrows()
        {
            // 200 shifted above the error-code bits gives facility 200 with code 0, and no
            // facility matches it.
            Assert.Throws<InvalidErrorIdException>(() => ErrorIdUtils.FromInt(200 << ErrorIdUtils.ERROR_CODE_BIT_COUNT));
        }

        [Fact]
        public void ResponseCarriesTheErrorString()
        {
            var response = new AlbeRoResponse("op", AlbeRoOperationStatus.Failure, ManagedSystems.SystemNotManaged, "text");

            Assert.Equal("ManagedSystems.SystemNotManaged", response.ErrorId);
            // ToString gives the quoted text, then the status, then "error=" with the error
            // string.
            Assert.Equal("'text'; Failure; error=ManagedSystems.SystemNotManaged", response.ToString());
            // A response cannot be built without an error id: null throws InvalidErrorIdException.
            Assert.Throws<InvalidErrorIdException>(() => new AlbeRoResponse("op", AlbeRoOperationStatus.Failure, null, "text"));
        }
    }
}
