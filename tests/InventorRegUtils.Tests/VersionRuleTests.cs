/*
 * Tests VersionSupportRule.Supports and Utils.RulesSupportVersion. Versions are compared part by
 * part, each part against its counterpart under the rule's type, and an empty part on either side
 * passes. A version without three parts reads as 0.0.0, and a non-numeric part throws. A rule set
 * passes only when every rule does, and an empty set passes.
 */
using System;
using InventorRegistration;
using Xunit;

namespace InventorRegUtils.Tests
{
    public class VersionRuleTests
    {
        /// <summary>
        /// Each part must satisfy the rule. For example, 10.4.4 is not less than 10.5.5 because 10
        /// &lt; 10 fails, and 11.1.3 is not unequal to 10.1.2 because the middle parts are equal.
        /// </summary>
        [Theory]
        [InlineData(VersionSupportType.SupportedSoftwareVersionLessThan, "10.5.5", "9.4.4", true)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionLessThan, "10.5.5", "10.4.4", false)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionGreaterThan, "7.1.1", "8.2.2", true)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionGreaterThan, "7.1.1", "7.2.2", false)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionEqualTo, "10.1.2", "10.1.2", true)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionEqualTo, "10.1.2", "10.1.3", false)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionNotEqualTo, "10.1.2", "11.2.3", true)]
        [InlineData(VersionSupportType.SupportedSoftwareVersionNotEqualTo, "10.1.2", "11.1.3", false)]
        public void Supports_AppliesTheRuleTypeToEveryPart(VersionSupportType type, string ruleVersion, string version, bool expected)
        {
            Assert.Equal(expected, new VersionSupportRule(type, ruleVersion).Supports(version));
        }

        [Fact]
        public void Supports_WildcardPartsPassWhicheverSideHoldsThem()
        {
            VersionSupportRule lessThan10 = new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionLessThan, "10..");
            Assert.True(lessThan10.Supports("9.99.0"));
            Assert.False(lessThan10.Supports("10.0.0"));
            // Wildcard parts on the tested version's side also pass, so "9.." equals 9.1.2.
            Assert.True(new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionEqualTo, "9.1.2").Supports("9.."));
        }

        [Fact]
        public void Supports_ComparesPartsEachOnItsOwn()
        {
            // Here 9 < 10 holds but 5 < 2 fails, so the result is false even though 9.5.0 is the
            // lower version overall.
            Assert.False(new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionLessThan, "10.2.0").Supports("9.5.0"));
        }

        [Fact]
        public void Supports_ReadsAMalformedVersionAsZeros()
        {
            // "10.1" has only two parts and is read as 0.0.0, which equals the rule's version.
            Assert.True(new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionEqualTo, "0.0.0").Supports("10.1"));
        }

        [Fact]
        public void Supports_ThrowsOnANonNumericPart()
        {
            VersionSupportRule rule = new VersionSupportRule(VersionSupportType.SupportedSoftwareVersionLessThan, "10..");
            // An empty part is a wildcard, but "x" is not a number and throws FormatException.
            Assert.Throws<FormatException>(() => rule.Supports("9.x.0"));
        }

        [Fact]
        public void RulesSupportVersion_NeedsEveryRuleAndPassesWithNone()
        {
            VersionSupportRule[] rules = new RecordingInfo().SupportedVersions;
            // 25.0.0 is above 10 and below 40. 45.0.0 fails LessThan 40, so the set fails, and an
            // empty set accepts anything.
            Assert.True(Utils.RulesSupportVersion("25.0.0", rules));
            Assert.False(Utils.RulesSupportVersion("45.0.0", rules));
            Assert.True(Utils.RulesSupportVersion("1.2.3", new VersionSupportRule[0]));
        }
    }
}
