/*
 * Holds the parts of a query as separate strings: an interval, a users selection and three where
 * entries, each paired with a description string, plus GROUP_BY, GROUP_BY_X and SELECT. Every
 * property is a plain getter and setter over its own field that starts as null. Nothing here
 * combines or checks the values, so callers may assign them in any order.
 */
namespace BrasaDex.Model
{
    public class QueryDetail
    {
        public QueryDetail()
        {

        }

        /// <summary>
        /// Each description property is independent of the value beside it. Setting INTERVAL does
        /// not update INTERVAL_DESCRIPTION, so both must be assigned for them to match.
        /// </summary>
        private string _interval_description;
        public string INTERVAL_DESCRIPTION
        {
            get { return _interval_description; }
            set { _interval_description = value; }
        }

        private string _interval;
        public string INTERVAL
        {
            get { return _interval; }
            set { _interval = value; }
        }
        
        private string _users_description;
        public string USERS_DESCRIPTION
        {
            get { return _users_description; }
            set { _users_description = value; }
        }

        private string _users;
        public string USERS
        {
            get { return _users; }
            set { _users = value; }
        }

        /// <summary>
        /// There are exactly three where slots; a fourth condition has no field here.
        /// </summary>
        private string _where_description_1;
        public string WHERE_DESCRIPTION_1
        {
            get { return _where_description_1; }
            set { _where_description_1 = value; }
        }

        private string _where_1;
        public string WHERE_1
        {
            get { return _where_1; }
            set { _where_1 = value; }
        }

        private string _where_description_2;
        public string WHERE_DESCRIPTION_2
        {
            get { return _where_description_2; }
            set { _where_description_2 = value; }
        }

        private string _where_2;
        public string WHERE_2
        {
            get { return _where_2; }
            set { _where_2 = value; }
        }

        private string _where_description_3;
        public string WHERE_DESCRIPTION_3
        {
            get { return _where_description_3; }
            set { _where_description_3 = value; }
        }

        private string _where_3;
        public string WHERE_3
        {
            get { return _where_3; }
            set { _where_3 = value; }
        }

        private string _group_by;
        public string GROUP_BY
        {
            get { return _group_by; }
            set { _group_by = value; }
        }

        private string _group_by_x;
        public string GROUP_BY_X
        {
            get { return _group_by_x; }
            set { _group_by_x = value; }
        }

        private string _select;
        public string SELECT
        {
            get { return _select; }
            set { _select = value; }
        }
    }
}
