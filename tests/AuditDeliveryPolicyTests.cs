/*
 * Checks how a settings response becomes a send eligibility. Version 5.1.9 is blocked, while
 * 5.2.0, a prefixed pre-release and a missing version are eligible. Text that is not JSON gives
 * Unknown.
 */
using pGina.Service.Impl;
using Xunit;

namespace pGina.Tests
{
    public class AuditDeliveryPolicyTests
    {
        [Fact]
        public void SettingsVersionGatesDelivery()
        {
            Assert.Equal(AuditSendEligibility.BlockedLegacyOnPrem, AuditDeliveryPolicy.EvaluateSettingsResponse("{\"data\":{\"version\":\"5.1.9\"}}"));
            Assert.Equal(AuditSendEligibility.Eligible, AuditDeliveryPolicy.EvaluateSettingsResponse("{\"data\":{\"version\":\"5.2.0\"}}"));
            Assert.Equal(AuditSendEligibility.Eligible, AuditDeliveryPolicy.EvaluateSettingsResponse("{\"data\":{\"version\":\"v6.0.1-rc1\"}}"));
            Assert.Equal(AuditSendEligibility.Eligible, AuditDeliveryPolicy.EvaluateSettingsResponse("{\"data\":{}}"));
            Assert.Equal(AuditSendEligibility.Unknown, AuditDeliveryPolicy.EvaluateSettingsResponse("not json"));
        }
    }
}
