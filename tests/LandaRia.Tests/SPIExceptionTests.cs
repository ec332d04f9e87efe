/*
 * Checks that SPI_ExceptionMessage writes each exception of an inner chain on its own line as full
 * type name and message, and gives an empty string for null.
 */
using System;
using System.IO;
using LandaRia;
using Xunit;

public class SPIExceptionTests
{
    [Fact]
    public void ExceptionMessageNamesForeignExceptionTypes()
    {
        var ex = new InvalidOperationException("outer", new IOException("inner"));
        Assert.Equal("System.InvalidOperationException: outer" + Environment.NewLine + "System.IO.IOException: inner",
            SPIException.SPI_ExceptionMessage(ex));
        Assert.Equal("", SPIException.SPI_ExceptionMessage(null));
    }
}
