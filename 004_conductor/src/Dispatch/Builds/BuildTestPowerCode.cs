using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Test gucu bulgusunun kodu.</summary>
[JsonConverter(typeof(BuildWireEnum<BuildTestPowerCode>))]
public enum BuildTestPowerCode { AssertionPowerDecreased, SkippedTestsCountDecreased, NewSkip, RunSettingsChanged, PragmaUnexplained, SuppressionUnjustified, EslintDisableUnjustified, UnexplainedTsDirective, ExpectedFromSubject, DuplicatedPackagePin, ProcessGlobalCultureOrTimezone, VitestEnableAutoUnmount, TeleportStubbed, Unmeasured }
