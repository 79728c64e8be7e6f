/*
 * Groups a database context, header text, an uploader and a debug flag so they can be passed as
 * one object.
 */
using Resto.Front.Api.JoFotaraPlugin.Sql;

namespace Resto.Front.Api.JoFotaraPlugin
{
    public class QueueMvcProperties
    {
        public JofotaraContext Context { set; get; }
        public string HeaderText { set; get; }
        public Uploader Uploader { set; get; }
        public bool Debug { set; get; }
    }
}
