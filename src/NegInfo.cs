namespace TransDAL
{
    /// <summary>
    /// A record of NEG.txt: the card number's BCD as hex, padded with F.
    /// </summary>
    public class NegInfo
    {
        public string CardNumber;

        public NegInfo(string cardNumber)
        {
            CardNumber = cardNumber;
        }
    }
}
