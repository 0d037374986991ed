/*
 * Plain data holder with no behaviour for a legal entity's interface record: a login and password,
 * an access and refresh token with a lifetime and last-token time, and a title and comments.
 * InterfaceId starts at 121, and every other member starts at its type default.
 */
namespace PMSDefinitions
{
    /// <summary>
    /// Класс, описывающий объект AuthJuridicalPersParams
    /// </summary>
    public class AuthJuridicalPersParams
    {
        /// <summary>
        /// Id интерфейса у юрлица.
        /// </summary>
        public int InterfaceId { get; set; } = 121;

        /// <summary>
        /// ID
        /// </summary>
        
        public int ID { get; set; }

        public int JuridicalPersonId { get; set; }

        public string JuridicalShortName { get; set; }

        public string UserLogin { get; set; }

        public string UserPsw { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public int TokenLifeTime { get; set; }

        /// <summary>
        /// Until it is set, this holds DateTime.MinValue.
        /// </summary>
        public System.DateTime TokenLastTime { get; set; }

        public string Title { get; set; }

        public string Comments { get; set; }

        public int A0 { get; set; }

        public int A1 { get; set; }

        public int A2 { get; set; }

        public int A3 { get; set; }

        public string SA01 { get; set; }

        public string SA02 { get; set; }

        public string SA03 { get; set; }
    }
}
