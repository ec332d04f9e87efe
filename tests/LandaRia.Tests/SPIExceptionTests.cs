using System;
using System.IO;
using LandaRia;
using Xunit;

public class SPIExceptionTests
{
    [Fact]
    public void CarriesItsDataThroughAThrowAndAnAttach()
    {
        SPIException Caught = null;
        try
        {
            throw new SPIException(null, SPIBase.EventSeverity.Event_Warning, SPIBase.EventCategory.Database, "Open failed.", 1008);
        }
        catch (SPIException ex)
        {
            Caught = ex;
        }

        Caught.AddNew(new IOException("Disk full"), 0, "Retry failed.", SPIBase.EventSeverity.Event_AppFail, SPIBase.EventCategory.Exception);
        Assert.Equal(1008, Caught.ErrNumber);
        Assert.Equal(SPIBase.EventSeverity.Event_AppFail, Caught.EventSeverity);
        Assert.Equal(SPIBase.EventCategory.Exception, Caught.EventCategory);
        Assert.Equal("Open failed. Retry failed. System.IO.IOException: Disk full", Caught.Message);

        var Wrapped = new SPIException(null, Caught, 0, "Job stopped.");
        Assert.Same(Caught, Wrapped.InnerException);
        Assert.Equal(1008, Wrapped.ErrNumber);
        Assert.StartsWith("Job stopped. Open failed.", Wrapped.Message);
    }

    [Fact]
    public void ExceptionMessageNamesForeignExceptionTypes()
    {
        var ex = new InvalidOperationException("outer", new IOException("inner"));
        Assert.Equal("System.InvalidOperationException: outer" + Environment.NewLine + "System.IO.IOException: inner",
            SPIException.SPI_ExceptionMessage(ex));
        Assert.Equal("", SPIException.SPI_ExceptionMessage(null));
    }
}
