namespace BRIBERIX.Core.QuickBooks
{
    /// <summary>
    /// Provides access to QuickBooks customers.
    /// </summary>
    public class Customer : IDisposable
    {
        private readonly Session _session = new();

        /// <summary>
        /// Initializes a new instance of the Customer class.
        /// </summary>
        /// <param name="companyFileName">The path to the QuickBooks company file.</param>
        public Customer(string companyFileName)
        {
            _session.OpenConnection(companyFileName, false);
        }

        /// <summary>
        /// Retrieves all customers from QuickBooks.
        /// </summary>
        /// <returns>A list of CustomerRet entries.</returns>
        public List<dynamic> GetCustomers()
        {
            _session.ResetMessageRequest();
            _session.MessageRequest.AppendCustomerQueryRq();
            dynamic listObj = new DynamicXml(_session.DoAction().ToXMLString());

            var list = new List<dynamic>();
            // Status code 1 is QuickBooks' answer when no customer matches: an empty list, not an error.
            if (listObj.CustomerQueryRs.statusCode.Value != "1")
            {
                foreach (var customer in listObj.CustomerRet)
                {
                    list.Add(customer);
                }
            }
            return list;
        }

        /// <summary>
        /// Releases the QuickBooks session.
        /// </summary>
        public void Dispose() => _session.Dispose();
    }
}
