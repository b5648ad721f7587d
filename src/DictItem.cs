/*
 * Holds one dictionary row read from the ODBC source. It can serialize a whole list of rows as XML
 * or as compact JSON, both labelled with the dictionary name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Xml.Linq;

namespace TelmeNo
{
    public class DictItem
    {
        private const string TagAMODDict = "Dictionary";
        private const string AtribAMODName = "name";

        private const string TagItem = "item";
        private const string TagAMODExtId = "extid";
        private const string TagAMODName = "name";
        private const string TagAMODDesc = "desc";
        private const string TagAMODParentId = "parentId";

        public string ExtId { get; set; }
        public string Name { get; set; }
        public string Desc { get; set; }
        public string ParentId { get; set; }

        /// <summary>
        /// Produces a Dictionary element named by dictName, with one item element per list entry.
        /// Each item always has extid and name, and has desc and parentId only when they are
        /// non-empty. Unlike the JSON form, this form keeps entries with a blank id or name.
        /// </summary>
        public static string ToAMODxmlAll(string dictName, List<DictItem> lst)
        {
            XElement elDict = new XElement(TagAMODDict);
            elDict.SetAttributeValue(AtribAMODName, dictName);

            foreach (DictItem item in lst)
            {
                XElement elItem = new XElement(TagItem);
                elItem.Add(new XElement(TagAMODExtId, item.ExtId));
                elItem.Add(new XElement(TagAMODName, item.Name));
                if (!string.IsNullOrEmpty(item.Desc)) elItem.Add(new XElement(TagAMODDesc, item.Desc));
                if (!string.IsNullOrEmpty(item.ParentId)) elItem.Add(new XElement(TagAMODParentId, item.ParentId));
                elDict.Add(elItem);
            }

            return elDict.ToString();
        }
        /// <summary>
        /// Skips entries whose id or name is blank, and leaves out empty description and parent
        /// keys. For example, dictName Colors and one item with id 1 and name Red give
        /// {"dictTitle":"Colors","items":[{"extId":"1","extName":"Red"}]}.
        /// </summary>
        public static string ToAMODJsonAll(string dictName, List<DictItem> lst)
        {
            JObject json = new JObject();
            json["dictTitle"] = dictName;
            JArray jarr = new JArray();
            foreach (DictItem item in lst)
            {
                if (!string.IsNullOrWhiteSpace(item.ExtId) && !string.IsNullOrWhiteSpace(item.Name))
                {
                    JObject jItem = new JObject();
                    jItem["extId"] = item.ExtId;
                    jItem["extName"] = item.Name;
                    if (!string.IsNullOrEmpty(item.Desc)) jItem["extDesc"] = item.Desc;
                    if (!string.IsNullOrEmpty(item.ParentId)) jItem["extCategoryId"] = item.ParentId;
                    jarr.Add(jItem);
                }
            }
            json["items"] = jarr;

            return json.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
