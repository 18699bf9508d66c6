/*
 * Checks that RuntimeRoleProvider and ConfigurationProvider take their settings from environment
 * variables, each set only while one block of assertions runs.
 */
using NormeTec.Desktop.Core.RemoteSession;
using NormeTec.Desktop.UI.Configuration;

namespace NormeTec.Desktop.Tests;

public class UiConfigurationTests
{
    /// <summary>
    /// An unset variable falls back to Host, and both roles print as upper-case diagnostic names.
    /// </summary>
    [Theory]
    [InlineData("TECHNICIAN", RemoteSessionRole.Technician, "TECHNICIAN")]
    [InlineData(null, RemoteSessionRole.Host, "HOST")]
    public void RuntimeRole_IsTechnicianOnlyWhenTheVariableSaysSo(string? value, RemoteSessionRole expected, string diagnosticName)
    {
        TestEnvironment.WithVariable(RuntimeRoleProvider.EnvironmentVariableName, value, () =>
        {
            Assert.Equal(expected, RuntimeRoleProvider.GetRole());
            Assert.Equal(diagnosticName, RuntimeRoleProvider.ToDiagnosticName(RuntimeRoleProvider.GetRole()));
        });
    }

    [Fact]
    public void SignalingOptions_TakeTheEndpointFromTheEnvironment()
    {
        // The module initializer clears this variable, and WithVariable restores that cleared
        // value afterwards.
        TestEnvironment.WithVariable("SIGNALING_WEBSOCKET_URL", "wss://signal.example.test/api/v1/signal", () =>
            Assert.Equal("wss://signal.example.test/api/v1/signal", ConfigurationProvider.GetSignalingOptions().Endpoint));
    }
}
