namespace LorbeLio
{
    /// <summary>How a parameter of a serial message is stored and written.</summary>
    public enum ParmFlags : byte
    {
        /// <summary>A signed decimal number.</summary>
        INT,
        /// <summary>0 or 1.</summary>
        BOOL,
        /// <summary>A decimal number from 0 to 255.</summary>
        U8,
        /// <summary>A decimal number from 0 to 65535.</summary>
        U16,
        /// <summary>A hexadecimal number written as 0x and its digits.</summary>
        HEX,
        /// <summary>A hexadecimal number of at least two digits.</summary>
        HEX2,
        /// <summary>A hexadecimal number of at least four digits.</summary>
        HEX4,
        /// <summary>A single delimiter character.</summary>
        DELIMITER,
        /// <summary>Quoted text.</summary>
        TEXT
    }

    /// <summary>The result of parsing a serial message.</summary>
    public enum ErrSerialCodes
    {
        kErrNone = 0,
        /// <summary>The text is not a well-formed message.</summary>
        kErrBitError = 10
    }
}
