/*
 * Serializable container splitting context into named string fields and string arrays, such as
 * object ids and descriptions or lecture indices, titles and descriptions.
 */
namespace Melritec.Spaces.ClaraContext
{
    [System.Serializable]
    public class ContextSlices
    {
        public string user_context;
        public string session_context;
        public string object_list;
        public string[] object_ids;
        public string[] object_descriptions;
        public string event_stream;
        public string recent_visits;
        public string[] lecture_indices;
        public string[] lecture_titles;
        public string[] lecture_descriptions;
    }
}
