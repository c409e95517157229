namespace EmvTran
{
    /// <summary>
    /// A transaction record's fields by their ISO 8583 numbers; the card number and track 2
    /// are kept masked. softwareDetails_115.manufId is null when the record has none.
    /// </summary>
    public class clsISO
    {
        public class clsField
        {
            public string value;

            public clsField(string v)
            {
                value = v;
            }
        }

        public class clsMessageSpecs
        {
            public clsField solek;
        }

        public class clsSoftwareDetails
        {
            public clsField manufId;
        }

        public clsField refNumber_37;
        public clsField mti_00;
        public clsField pan_02;
        public clsField tranType_03;
        public clsField transAmount_04;
        public clsField track2Data_35;
        public clsField currency_49;
        public clsField cardAcceptor_42;
        public clsMessageSpecs messageSpecs_59 = new clsMessageSpecs();
        public clsSoftwareDetails softwareDetails_115 = new clsSoftwareDetails();
    }
}
