/*
 * Checks the texts and error state of DataBuilderDatabaseException. GetErrorCodeText maps a code
 * to its resource text, and GetErrorMessage returns the given message unless the code is
 * InvalidFileType and a file name is set. HasError is true for a wrapped inner exception whatever
 * the code.
 */
using System;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class DatabaseExceptionTests
    {
        [Fact]
        public void ErrorCodesGiveTheirResourceTexts()
        {
            Assert.Equal("SQL Server Connection Failed",
                new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.ConnectionFailed).GetErrorCodeText());
            Assert.Equal("Invalid file type, expecting: .srd",
                new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidFileType).GetErrorCodeText());
            // TableDoesNotExist gets the Reason Unknown text.
            Assert.Equal("Reason Unknown",
                new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.TableDoesNotExist).GetErrorCodeText());

            // DatabaseNameInUse puts InUseFileName into its text; DatabaseName is also set but
            // does not appear in it.
            var inUse = new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.DatabaseNameInUse)
                { DatabaseName = "Parts", InUseFileName = "Parts.btdb" };
            Assert.Equal("A database with this name already exists. You can either use a different database name or delete the existing file: Parts.btdb",
                inUse.GetErrorCodeText());
        }

        [Fact]
        public void MessagesNameTheFileForAnInvalidFileType()
        {
            var error = new DataBuilderDatabaseException("bad", DataBuilderDatabaseErrorCode.InvalidFileType);
            Assert.Equal("bad", error.GetErrorMessage());

            error.FileSystemFileName = "Parts.txt";
            // The message names the file only when the code is InvalidFileType and a file name is
            // set, and changing the code brings back the plain message.
            Assert.Equal("Parts.txt is not a valid Data Builder database file", error.GetErrorMessage());

            error.ErrorCode = DataBuilderDatabaseErrorCode.LoginFailure;
            Assert.Equal("bad", error.GetErrorMessage());
        }

        [Fact]
        public void AnInnerExceptionCountsAsAnErrorWhateverTheCode()
        {
            Assert.False(new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.None).HasError);

            var wrapped = new DataBuilderDatabaseException(new InvalidOperationException("cause"));
            // The wrapping constructor sets HasError and takes Message from the inner exception.
            Assert.True(wrapped.HasError);
            Assert.Equal("cause", wrapped.Message);
        }
    }
}
