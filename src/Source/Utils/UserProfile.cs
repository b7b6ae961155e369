/*
 * Exposes name, company and email over ProfileStorage. Each property reads and writes a string
 * through GetValue and SetValue, under a key equal to the property's name.
 */
using Storage2;
namespace UserProfiles
{
    /// <summary>
    /// Subset of general settings to be saved
    /// </summary>
    internal class UserProfile : ProfileStorage
    {
        #region Properties

        public string Name
        {
            get { return GetValue("Name"); }
            set { SetValue("Name", value); }
        }

        public string Company
        {
            get { return GetValue("Company"); }
            set { SetValue("Company", value); }
        }

        public string Email
        {
            get { return GetValue("Email"); }
            set { SetValue("Email", value); }
        }
       

        #endregion
    }
}
