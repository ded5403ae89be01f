/*
 * Tests the settings dialog's back end. Settings saved through `Rnx2RtkpSettingsService` are read
 * back by a new `Rnx2RtkpConfigViewModel`, which maps numeric option codes and navigation-system
 * flags to option text and check boxes and builds a summary. Choosing VRS locks the base position
 * type, and the settings persist across reloads. `Rnx2RtkpValidator` rejects a fixed base with no
 * observation file and an elevation mask above 90.
 */
using BaselineSolver.Builders;
using BaselineSolver.Enums;
using BaselineSolver.Models;
using BaselineSolver.Services;
using BaselineSolver.Validation;
using BaselineSolver.ViewModels;
using Xunit;

namespace BaselineSolver.Tests
{
    /// <summary>
    /// The settings dialog's services; every test here shares the one settings file, so they stay
    /// in this class and run one after another.
    /// </summary>
    public class SolverSettingsTests
    {
        [Fact]
        public void SavedSettings_ComeBackInANewViewModel()
        {
            // Non-default values for every kind of setting, so that each mapping can be checked
            // after the reload.
            Rnx2RtkpSettingsService.Save(new Rnx2RtkpSettings
            {
                BaseStationType = BaseStationType.Fixed,
                BasePosType = BasePosType.XYZ,
                BasePos1 = -3961904.98,
                BaseObsPath = "/data/base.24o",
                ElMask = 12.5,
                NavSys = NavSysFlags.GPS | NavSysFlags.QZS,
                PosMode = 6,
                ArMode = 3,
                IonoOpt = 3,
                TropOpt = 3
            });

            var vm = new Rnx2RtkpConfigViewModel();

            // The codes map back to text: XYZ gives "xyz", PosMode 6 gives "ppp-kinematic", ArMode
            // 3 gives "fix-and-hold", IonoOpt 3 gives "dual-freq" and TropOpt 3 gives "est-ztd";
            // only the flags that were set turn on their check boxes.
            Assert.Equal("xyz", vm.BasePosTypeText);
            Assert.Equal(-3961904.98, double.Parse(vm.BasePos1));
            Assert.Equal("/data/base.24o", vm.BaseObsPath);
            Assert.Equal(12.5, double.Parse(vm.ElMask));
            Assert.True(vm.UseQZS);
            Assert.False(vm.UseGLO);
            Assert.Equal("fix-and-hold", vm.ArMode);
            Assert.Equal("ppp-kinematic", vm.PosMode);
            Assert.Equal("dual-freq", vm.IonoOpt);
            Assert.Equal("est-ztd", vm.TropOpt);
            Assert.True(vm.IsBasePosTypeEnabled);
            Assert.Contains("Fix and Hold", vm.TxtRnxSummary);
            Assert.Contains("モード    : PPP", vm.TxtRnxSummary);
            Assert.Contains("Dual-frequency", vm.TxtRnxSummary);
            Assert.Contains("Estimate ZTD", vm.TxtRnxSummary);
            // The summary builder names ArMode 2 "Instantaneous" and writes a PosMode without a
            // name as "Unknown(n)".
            Assert.Contains("Instantaneous", Rnx2RtkpSummaryBuilder.Build(new Rnx2RtkpSettings { ArMode = 2 }));
            Assert.Contains("Unknown(5)", Rnx2RtkpSummaryBuilder.Build(new Rnx2RtkpSettings { PosMode = 5 }));

            // Switching the mode away and back must restore code 6 in the built configuration, so
            // the mapping from text back to code round-trips.
            vm.PosMode = "static";
            vm.PosMode = "ppp-kinematic";
            Assert.Contains("pos1-posmode     =6", Rnx2RtkpConfBuilder.Build(vm.Settings));
        }

        [Fact]
        public void ViewModel_LocksBasePositionTypeForVrs()
        {
            Rnx2RtkpSettingsService.Save(new Rnx2RtkpSettings { BaseStationType = BaseStationType.Fixed, BasePosType = BasePosType.LLH });
            var vm = new Rnx2RtkpConfigViewModel();
            Assert.True(vm.IsBasePosTypeEnabled);

            // Choosing VRS forces the position type to Auto and disables its selector, and both
            // survive a save and reload.
            vm.IsBaseVrs = true;

            Assert.Equal(BasePosType.Auto, vm.Settings.BasePosType);
            Assert.False(vm.IsBasePosTypeEnabled);

            Rnx2RtkpSettingsService.Save(vm.Settings);
            var reloaded = new Rnx2RtkpConfigViewModel();
            Assert.True(reloaded.IsBaseVrs);
            Assert.False(reloaded.IsBasePosTypeEnabled);
        }

        [Fact]
        public void Validator_ReportsMissingBaseFileAndElevationMaskOutOfRange()
        {
            // A fixed base needs a base observation file, and the error text names "Base OBS".
            var fixedWithoutFile = Rnx2RtkpValidator.Validate(new Rnx2RtkpSettings { BaseStationType = BaseStationType.Fixed, BasePosType = BasePosType.LLH });
            Assert.False(fixedWithoutFile.IsValid);
            Assert.Contains(fixedWithoutFile.Errors, e => e.Contains("Base OBS"));

            // 91 is rejected and 90 accepted, so the elevation mask's upper bound of 90 is
            // inclusive.
            var badMask = Rnx2RtkpValidator.Validate(new Rnx2RtkpSettings { BaseStationType = BaseStationType.VRS, ElMask = 91 });
            Assert.Contains(badMask.Errors, e => e.Contains("Elevation Mask"));

            Assert.True(Rnx2RtkpValidator.Validate(new Rnx2RtkpSettings { BaseStationType = BaseStationType.VRS, ElMask = 90 }).IsValid);
        }
    }
}
