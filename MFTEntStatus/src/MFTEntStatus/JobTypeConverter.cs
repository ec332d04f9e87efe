/*
 * Converts a job's sync object type into display text fetched by message number from
 * SPIBaseSource.SPI_Msg, and converts such text back by comparing it with the same three messages.
 * Both directions look up the messages in the current UI culture, so converting back only matches
 * text produced under that same culture.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

using SPIStdEnumLib;
using System.Globalization;

namespace MFTEntStatus
{
    /// <summary>
    /// Converts values from SyncObjectTypes enum into strings
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class JobTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SPIEnums.SyncObjectTypes jobType = (SPIEnums.SyncObjectTypes)value;
            string result = null;

            // Any type other than the three listed, including values outside the enum's named
            // members, is shown as the generic unknown message.
            if (jobType == SPIEnums.SyncObjectTypes.Folder)
                result = SPIBaseSource.SPI_Msg(752); //Folders
            else if (jobType == SPIEnums.SyncObjectTypes.Database)
                result = SPIBaseSource.SPI_Msg(5504); //Database
            else if (jobType == SPIEnums.SyncObjectTypes.Mailbox)
                result = SPIBaseSource.SPI_Msg(753); //Mailboxes
            else
                result = SPIBaseSource.SPI_Msg(1851); //Unknown

            return result;
        }

        //------------------------------------------------------------------
        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            String s = value.ToString();
            SPIEnums.SyncObjectTypes jobType = new SPIEnums.SyncObjectTypes();

            // Text matching none of the three messages, including the unknown message from
            // Convert, leaves jobType at the enum's default (zero) value.
            if (s == SPIBaseSource.SPI_Msg(752))
                jobType = SPIEnums.SyncObjectTypes.Folder;
            else if (s == SPIBaseSource.SPI_Msg(5504))
                jobType = SPIEnums.SyncObjectTypes.Database;
            else if (s == SPIBaseSource.SPI_Msg(753))
                jobType = SPIEnums.SyncObjectTypes.Mailbox;

            return jobType;
        }
    }
}
