/*
 * Holds one notification receiver of a site, with a single SMS, email and push user value, and
 * stores it through the cloud API. An ID of -1 marks a receiver not yet stored; Save upserts it
 * and takes the ID the server returns, and Delete removes it and resets the ID to -1.
 */
using System.Threading.Tasks;
using QuadaRio.API;
using System.Linq;

namespace QuadaRio.Model
{
    public class Receiver : ModelObject
    {
        public Receiver( Site site ) : base( site.Cloud )
        {
            Site = site;
            ID = -1;
        }

        public Receiver( Site site, ReceiverInfo receiver_info ) : base( site.Cloud )
        {
            Site = site;
            ID = receiver_info.ReceiverID;
        }

        public Site Site { get; }

        public int ID { get; private set; }
        public string Sms { get; set; }
        public string Email { get; set; }
        public string PushUser { get; set; }

        internal void AssignFrom( ReceiverInfo receiver_info )
        {
            // Only the first entry of each list is kept; an empty list gives null.
            Sms = receiver_info.SmsList.FirstOrDefault();
            Email = receiver_info.EmailList.FirstOrDefault();
            PushUser = receiver_info.UserList.FirstOrDefault();
            OnPropertyChanged( null );
        }

        public async Task Save()
        {
            ID = await Cloud.UpsertReceiver( Site.ID, ID, Sms, Email, PushUser );
            OnPropertyChanged( nameof( ID ) );
        }

        public async Task Delete()
        {
            await Cloud.DeleteReceiver( Site.ID, ID );
            ID = -1;
            OnPropertyChanged( nameof( ID ) );
        }
    }
}
