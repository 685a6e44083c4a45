/*
 * Checks the Registry class against a folder of its own: xUnit builds a new RegistryTests for each
 * test, so the field initializer points the registry at a fresh empty folder and the constructor
 * creates Software before any test body runs. Each test writes under Software, then reads back
 * values, kinds, names and counts, or checks which calls throw after a delete.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public class RegistryTests
{
	Registry.Registry reg = ProgramTests.NewRegistry();

	public RegistryTests() {
		reg.CreateSubKey("", "Software");
	}

	[Fact]
	public void EachTypedValueReadsBackWithItsKind() {
		reg.SetStringValue("Software", "s", "on");
		reg.SetDWordValue("Software", "d", -2);
		reg.SetBinaryValue("Software", "b", new byte[] { 1, 0, 255 });
		reg.SetMultiStringValue("Software", "m", new[] { "a", "bc" });
		// An empty multi-string still stores and reads back as an empty array.
		reg.SetMultiStringValue("Software", "none", new string[0]);
		Assert.Equal("on", reg.GetString("Software", "s"));
		Assert.Equal(-2, reg.GetInt("Software", "d"));
		// GetValue on a DWORD gives the same int -2 that GetInt gives.
		Assert.Equal(-2, reg.GetValue("Software", "d"));
		Assert.Equal(new byte[] { 1, 0, 255 }, reg.GetBytesArray("Software", "b"));
		Assert.Equal(new[] { "a", "bc" }, reg.GetStringsArray("Software", "m"));
		Assert.Empty(reg.GetStringsArray("Software", "none"));
		Assert.Equal("REG_SZ", reg.GetValueKind("Software", "s"));
		Assert.Equal("REG_DWORD", reg.GetValueKind("Software", "d"));
		Assert.Equal("REG_BINARY", reg.GetValueKind("Software", "b"));
		Assert.Equal("REG_MULTI_SZ", reg.GetValueKind("Software", "m"));
	}

	[Fact]
	public void DeletedValueReadsEmptyAndCannotBeDeletedAgain() {
		reg.SetStringValue("Software", "s", "on");
		// Once deleted, the value reads as an empty string, while a second delete throws
		// ArgumentException.
		reg.DeleteValue("Software", "s");
		Assert.Equal("", reg.GetString("Software", "s"));
		Assert.Throws<ArgumentException>(() => reg.DeleteValue("Software", "s"));
	}

	[Fact]
	public void DeletedKeysAreMissing() {
		reg.CreateSubKey("Software", "A\\B");
		reg.SetDWordValue("Software\\A\\B", "v", 1);
		reg.CreateSubKey("Software", "C");
		reg.DeleteSubKey("Software", "C");
		// DeleteSubKeyTree removes A together with B and its value v, so reading under any removed
		// key throws.
		reg.DeleteSubKeyTree("Software", "A");
		Assert.Throws<ExternalException>(() => reg.GetValue("Software\\C", "v"));
		Assert.Throws<ExternalException>(() => reg.GetValue("Software\\A\\B", "v"));
		Assert.Throws<ExternalException>(() => reg.GetValue("Software\\A", "v"));
	}

	[Fact]
	public void NamesAreListedSortedAndCounted() {
		reg.CreateSubKey("Software", "Beta");
		reg.CreateSubKey("Software", "Alpha");
		reg.SetDWordValue("Software", "zeta", 1);
		reg.SetStringValue("Software", "eta", "x");
		// Names come back sorted, Alpha before Beta, not in creation order.
		Assert.Equal(new[] { "Alpha", "Beta" }, reg.GetSubKeyNames("Software"));
		Assert.Equal(new[] { "eta", "zeta" }, reg.GetValueNames("Software"));
		Assert.Equal(2, reg.SubKeyCount("Software"));
		Assert.Equal(2, reg.ValueCount("Software"));
	}
}
