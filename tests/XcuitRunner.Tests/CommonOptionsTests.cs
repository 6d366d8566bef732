/*
 * Tests how CommonOptions resolves a license, a Developer Disk directory, a developer profile and
 * its password, using an in-memory file system and a Hashtable that stands for the environment
 * variables. Each test starts with only the lowest-priority source, then adds higher-priority
 * sources one at a time and checks that the newest one wins. The license and directory resolvers
 * report problems on a TestConsole and return a bool with an out value. The profile and password
 * resolvers return the value, or null when nothing is found.
 */
using System.Collections;
using System.CommandLine.IO;
using System.IO;
using System.IO.Abstractions.TestingHelpers;
using Dalrilor.Utilities;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// Tests the lookup orders of <see cref="CommonOptions"/> on a mock file system.
    /// </summary>
    public class CommonOptionsTests
    {
        /// <summary>
        /// The license lookup order, and its message when nothing is found.
        /// </summary>
        [Fact]
        public void ResolveLicenseTakesTheOptionThenTheVariableThenASingleFileInTheCurrentThenTheConfigurationDirectory()
        {
            var console = new TestConsole();
            var fileSystem = new MockFileSystem();
            // Two license files in the current directory make that lookup ambiguous, so the first
            // call is expected to fall through to the configuration directory.
            fileSystem.AddFile("/work/a.license", string.Empty);
            fileSystem.AddFile("/work/b.license", string.Empty);
            fileSystem.AddFile("/etc/dalrilor/c.license", string.Empty);
            fileSystem.Directory.SetCurrentDirectory("/work");
            var environment = new Hashtable();

            Assert.True(CommonOptions.ResolveLicense(console, fileSystem, environment, null, out FileInfo license));
            Assert.Equal("c.license", license.Name);

            // Deleting b leaves a single file, so the current directory now outranks the
            // configuration directory.
            fileSystem.File.Delete("/work/b.license");
            Assert.True(CommonOptions.ResolveLicense(console, fileSystem, environment, null, out license));
            Assert.Equal("a.license", license.Name);

            // No file is added at this path, yet the resolver is expected to return it, so the
            // variable's path is taken without checking that it exists.
            environment[CommonOptions.LicensePathEnvironmentVariable] = "/variable.license";
            Assert.True(CommonOptions.ResolveLicense(console, fileSystem, environment, null, out license));
            Assert.Equal("/variable.license", license.FullName);

            Assert.True(CommonOptions.ResolveLicense(console, fileSystem, environment, new FileInfo("/option.license"), out license));
            Assert.Equal("/option.license", license.FullName);
            // None of the successful lookups above may write to the error stream.
            Assert.Empty(console.Error.ToString());

            // A fresh, empty file system and environment leave no source at all, which gives
            // false, a null out value and the message.
            Assert.False(CommonOptions.ResolveLicense(console, new MockFileSystem(), new Hashtable(), null, out license));
            Assert.Null(license);
            Assert.Contains("Could not find a valid license", console.Error.ToString());
        }

        /// <summary>
        /// The Developer Disk directory lookup order.
        /// </summary>
        [Fact]
        public void ResolveDeveloperDiskDirectoryTakesAnExistingOptionThenTheVariableThenTheConfigurationDirectory()
        {
            var console = new TestConsole();
            var fileSystem = new MockFileSystem();
            fileSystem.AddDirectory("/option");
            var environment = new Hashtable();

            // Unlike the license option, a directory option that does not exist is passed over,
            // and with no other source the lookup fails.
            Assert.False(CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment, new DirectoryInfo("/missing"), out DirectoryInfo directory));
            Assert.Null(directory);

            // With the option still missing, the configuration directory becomes the fallback.
            fileSystem.AddDirectory("/etc/dalrilor/devimg");
            Assert.True(CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment, new DirectoryInfo("/missing"), out directory));
            Assert.Equal("/etc/dalrilor/devimg", directory.FullName);

            // The variable outranks the configuration directory even though /variable was never
            // created.
            environment[CommonOptions.DevelperDiskPathEnvironmentVariable] = "/variable";
            Assert.True(CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment, null, out directory));
            Assert.Equal("/variable", directory.FullName);

            // An option that exists outranks the variable.
            Assert.True(CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment, new DirectoryInfo("/option"), out directory));
            Assert.Equal("/option", directory.FullName);
            Assert.Empty(console.Error.ToString());
        }

        /// <summary>
        /// The developer profile lookup order.
        /// </summary>
        [Fact]
        public void ResolveDeveloperProfileTakesAnExistingOptionThenTheVariableThenTheConfigurationDirectory()
        {
            var fileSystem = new MockFileSystem();
            fileSystem.AddFile("/option.developerprofile", string.Empty);
            var environment = new Hashtable();

            // The missing option, the absent variable and the absent configuration profile
            // together give null.
            Assert.Null(CommonOptions.ResolveDeveloperProfile(fileSystem, environment, new FileInfo("/missing")));

            fileSystem.AddFile("/etc/dalrilor/dalrilor.developerprofile", string.Empty);
            Assert.Equal("/etc/dalrilor/dalrilor.developerprofile", CommonOptions.ResolveDeveloperProfile(fileSystem, environment, new FileInfo("/missing")).FullName);

            // The variable's path is returned although no such file exists.
            environment[CommonOptions.DeveloperProfilePathEnvironmentVariable] = "/variable.developerprofile";
            Assert.Equal("/variable.developerprofile", CommonOptions.ResolveDeveloperProfile(fileSystem, environment, null).FullName);

            Assert.Equal("/option.developerprofile", CommonOptions.ResolveDeveloperProfile(fileSystem, environment, new FileInfo("/option.developerprofile")).FullName);
        }

        /// <summary>
        /// The developer profile password lookup order.
        /// </summary>
        [Fact]
        public void ResolveDeveloperProfilePasswordTakesTheOptionThenTheVariablesThenTheFileBesideTheProfile()
        {
            var fileSystem = new MockFileSystem();
            var profile = new FileInfo("/etc/dalrilor/dalrilor.developerprofile");
            // The password-path variable is set from the start, but its file is only added later.
            var environment = new Hashtable { [CommonOptions.DeveloperProfilePasswordPathEnvironmentVariable] = "/password" };

            // Neither the password-path file nor the file beside the profile exists, so the result
            // is null; the profile itself need not exist.
            Assert.Null(CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));

            // The file beside the profile is named as the profile path plus ".password", and its
            // content is returned unchanged, trailing newline included.
            fileSystem.AddFile("/etc/dalrilor/dalrilor.developerprofile.password", "beside\n");
            Assert.Equal("beside\n", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));

            // Once it exists, the file named by the password-path variable outranks the file
            // beside the profile.
            fileSystem.AddFile("/password", "file");
            Assert.Equal("file", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));

            // The password variable itself outranks the password-path variable.
            environment[CommonOptions.DeveloperProfilePasswordEnvironmentVariable] = "variable";
            Assert.Equal("variable", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));

            Assert.Equal("option", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, "option", profile));
        }
    }
}
