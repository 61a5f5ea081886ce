/*
 * Checks that the save-configuration dialog rejects a blank name and an existing name after
 * trimming and ignoring case, and accepts a new name.
 */
namespace Bralador.Tests.Reporting
{
    using Bralador.Model.Helpers;
    using Xunit;

    public class ConfigurationNameTests
    {
        [Fact]
        public void ANewOrRenamedConfigurationNeedsANameNotTakenAlready()
        {
            using (var dialog = new frmSaveConfigAs(frmSaveConfigAs.DialogType.ConfigurationNew, new[] { "Home", "Field" }))
            {
                Assert.NotNull(dialog.Problem(" home "));
                Assert.NotNull(dialog.Problem("   "));
                Assert.Null(dialog.Problem("Travel"));
            }
        }
    }
}
