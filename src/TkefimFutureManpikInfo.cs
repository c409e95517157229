using System;

namespace Model
{
    /// <summary>
    /// Messages 1059-1066: one issuer's future validity date.
    /// </summary>
    public class TkefimFutureManpikInfo
    {
        public DateTime TkefimFutureManpik;
    }
}
