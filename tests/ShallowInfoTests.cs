/*
 * Checks that getShallowInfo writes each reseller's templates and plan, each domain's plans and
 * the admin's account templates into the XML, using the panel data that the shared fixture loads.
 */
using ForeignMigratorCore;
using Xunit;

namespace CyteVo.Tests
{
    [Collection("panel")]
    public class ShallowInfoTests
    {
        [Fact]
        public void ShallowInfoCarriesTemplatesAndPlans()
        {
            string xml = new Psa9Info(new MigrationParameters()).getShallowInfo();
            // Domain templates carry a guid and an is-addon flag, while this reseller template
            // carries only its name.
            Assert.Contains("<reseller name=\"res1\"><preferences><reseller-template name=\"Res Reseller\" />" +
                "<domain-template name=\"Res Domain\" guid=\"guid-d1\" is-addon=\"false\" />" +
                "<domain-template name=\"Res Addon\" guid=\"guid-a1\" is-addon=\"true\" />" +
                "<subscription><plan plan-guid=\"guid-r1\" /></subscription></preferences>", xml);
            // The addon plan is marked is-addon, and the plain plan has no such attribute.
            Assert.Contains("<domain name=\"res1.test\"><preferences><subscription><plan plan-guid=\"guid-d1\" />" +
                "<plan plan-guid=\"guid-a1\" is-addon=\"true\" /></subscription></preferences></domain>", xml);
            // EndsWith requires the server element to close the document, after every reseller and
            // domain.
            Assert.EndsWith("<server><account-templates><domain-template name=\"Admin Domain\" guid=\"guid-d2\" is-addon=\"false\" />" +
                "<reseller-template name=\"Admin Reseller\" guid=\"guid-r1\" /></account-templates></server></migration-objects-list>", xml);
        }
    }
}
