using System;
using Xunit;
using BluesWinFormLib;

public class BluetoothLETests {
    [Fact]
    public void Licence_IsRefusedWithoutLicenceFile() {
        Assert.False(LicenseUtils.validate());
    }
}
