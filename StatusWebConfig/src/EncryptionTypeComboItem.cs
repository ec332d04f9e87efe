using SPIComConfigLib;
using SPIStdEnumLib;
using System.Collections.Generic;
using System.Linq;

namespace StatusWebConfig
{
    /// <summary>
    /// An entry of an encryption combo box: the encryption type's short name, with the type's
    /// value as TagValue. DisplayItems lists the types a user may choose.
    /// </summary>
    internal class EncryptionTypeComboItem
    {
        public static List<EncryptionTypeComboItem> DisplayItems =>
            ConnectionConfig.DisplayEncryptionTypes.Select(t => new EncryptionTypeComboItem { TagValue = (int)t, Text = ConnectionConfig.EncryptionShortName(t) }).ToList();

        public int TagValue { get; set; }
        public string Text { get; set; }

        public override string ToString()
        {
            return Text;
        }
    }
}
