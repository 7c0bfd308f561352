using Xunit;
namespace GpuWindows.Tests;
public class SmokeTests { [Fact] public void Runs() => Assert.Equal("windows-gui-v1", Contract.Version); }
