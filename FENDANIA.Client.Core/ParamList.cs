/*
 * Keeps string parameters in a Hashtable whose values may also be nested ParamLists, reached
 * through dotted paths such as "Task.Step". ToXml writes the tree as nested elements named by an
 * XmlObjectPart, and ReadFromXml rebuilds it, creating child lists on the way. IncludeDataRow and
 * GetDataSet carry DataRow and DataSet contents, and the CopyData methods move values between
 * lists.
 */
namespace FENDANIA.Client.Core
{
    using System;
    using System.Collections;
    using System.Data;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// Element and attribute names for XML reading and writing: Element wraps a nested list, and
    /// ItemElement wraps one value keyed by KeyNameAttribute.
    /// </summary>
    public struct XmlObjectPart
    {
        public string Element;
        public string NameAttribute;
        public string TypeAttribute;
        public string ResetAttribute;
        public string ItemElement;
        public string KeyNameAttribute;

        public XmlObjectPart(string element, string nameAttribute, string typeAttribute, string resetAttribute, string itemElement, string keyNameAttribute)
        {
            Element = element;
            NameAttribute = nameAttribute;
            TypeAttribute = typeAttribute;
            ResetAttribute = resetAttribute;
            ItemElement = itemElement;
            KeyNameAttribute = keyNameAttribute;
        }
    }

    public class ParamList : Hashtable
    {
        /// <summary>
        /// In this class it is set only by IncludeDataRow and read only by ObjectToXml, for the
        /// type attribute.
        /// </summary>
        protected object SourceObject { get; set; }

        /// <summary>
        /// TaskProcessing sets this to itself, which lets a step find the task behind a child list.
        /// </summary>
        public object Owner { get; set; }

        public override void Clear()
        {
            // Child lists are cleared too, so a child that is also held elsewhere is emptied there
            // as well.
            foreach (DictionaryEntry d in this)
            {
                var paramList = d.Value as ParamList;
                if (paramList != null)
                    paramList.Clear();
            }

            base.Clear();
        }

        public string GetParam(string paramName)
        {
            // Only the first dot splits: "A.B.C" looks up child "A" and recurses with "B.C". Each
            // child on the path must already exist, since lookup here does not create it; a
            // missing plain key returns null.
            var index = paramName.IndexOf(".", StringComparison.Ordinal);
            return index >= 0 ? 
                ParamListByName(paramName.Substring(0, index), false).GetParam(paramName.Substring(index + 1)) :
                (string) this[paramName];
        }

        public void SetParam(string paramName, string value)
        {
            // Same path rule as GetParam; only the final key is added or replaced.
            var index = paramName.IndexOf(".", StringComparison.Ordinal);
            if (index >= 0)
                ParamListByName(paramName.Substring(0, index), false).SetParam(paramName.Substring(index + 1), value);
            else 
                this[paramName] = value;
        }

        public void ToXml(XmlTextWriter xmlWriter, XmlObjectPart xmlObjectPart)
        {
            ToXml(xmlWriter, null, xmlObjectPart);
        }

        public void ToXml(XmlTextWriter xmlWriter, string name, XmlObjectPart xmlObjectPart)
        {
            ObjectToXml(xmlWriter, name, this, xmlObjectPart, 0);
        }

        /// <summary>
        /// A named list becomes an Element with a name attribute and, when SourceObject is set, a
        /// type attribute such as "DataRow". Each value becomes an ItemElement, and child lists
        /// recurse with their key as name. A null name writes no wrapper, and null values are
        /// skipped.
        /// </summary>
        protected void ObjectToXml(XmlTextWriter xmlWriter, string name, ParamList paramList, XmlObjectPart xmlObjectPart, int depth)
        {
            if (name != null)
            {
                xmlWriter.WriteStartElement(xmlObjectPart.Element);
                if (!string.IsNullOrEmpty(xmlObjectPart.NameAttribute))
                    xmlWriter.WriteAttributeString(xmlObjectPart.NameAttribute, name);
                if (paramList.SourceObject != null)
                    xmlWriter.WriteAttributeString(xmlObjectPart.TypeAttribute, paramList.SourceObject.GetType().Name);
            }

            foreach (DictionaryEntry d in paramList)
            {
                var param = d.Value as ParamList;
                if (param != null)
                    ObjectToXml(xmlWriter, d.Key.ToString(), param, xmlObjectPart, depth + 1);
                else if (d.Value != null)
                {
                    xmlWriter.WriteStartElement(xmlObjectPart.ItemElement);
                    xmlWriter.WriteAttributeString(xmlObjectPart.KeyNameAttribute, d.Key.ToString());
                    xmlWriter.WriteString(d.Value.ToString());
                    xmlWriter.WriteEndElement();
                }
            }

            if (name != null)
                xmlWriter.WriteEndElement();
        }

        public ParamList ParamListByName(string name, bool createNoExists)
        {
            return ParamListByName(this, name, createNoExists);
        }

        /// <summary>
        /// Returns null for a null or empty name, and for an absent one unless createNoExists adds
        /// an empty child. A name that holds a string makes the cast throw.
        /// </summary>
        protected ParamList ParamListByName(ParamList paramList, string name, bool createNoExists)
        {
            object obj = null;
            if (!string.IsNullOrEmpty(name))
            {
                obj = paramList[name];
                if (obj == null && createNoExists)
                {
                    obj = new ParamList();
                    paramList[name] = obj;
                }
            }

            return (ParamList)obj;
        }

        /// <summary>
        /// Expects the reader on the start tag of the Element whose name attribute equals
        /// objectName, and fills paramList from its ItemElements and nested Elements.
        /// </summary>
        protected void ObjectItemFromXml(XmlTextReader xmlReader, string objectName, ParamList paramList, XmlObjectPart xmlObjectPart, int depth)
        {
            if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == xmlObjectPart.Element && xmlReader.GetAttribute(xmlObjectPart.NameAttribute) == objectName)
            {
                // A true reset attribute empties the list first, so the XML replaces its contents
                // instead of adding over them.
                if (!string.IsNullOrEmpty(xmlObjectPart.ResetAttribute)
                    && Extensions.StringToBoolean(xmlReader.GetAttribute(xmlObjectPart.ResetAttribute)))
                    paramList.Clear();

                // Reading stops back at the start depth: at the closing tag, or at the whitespace
                // that follows a self-closing element.
                var xmlDepth = xmlReader.Depth;                
                while (xmlReader.Read())
                {
                    if (xmlReader.Depth == xmlDepth && (xmlReader.NodeType == XmlNodeType.Whitespace || xmlReader.NodeType == XmlNodeType.EndElement))
                        break;

                    if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == xmlObjectPart.ItemElement)
                        paramList[xmlReader.GetAttribute(xmlObjectPart.KeyNameAttribute)] = xmlReader.ReadString();
                    else if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == xmlObjectPart.Element)
                        ObjectItemFromXml(xmlReader, xmlReader.GetAttribute(xmlObjectPart.NameAttribute),
                            ParamListByName(paramList, xmlReader.GetAttribute(xmlObjectPart.NameAttribute), true), xmlObjectPart, depth + 1);
                }
            }
        }

        /// <summary>
        /// The element's name attribute picks or creates the child list to fill, so items land in
        /// that child and not in this list directly.
        /// </summary>
        public void ReadFromXml(XmlTextReader xmlReader, XmlObjectPart xmlObjectPart)
        {
            if (xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == xmlObjectPart.Element)
                ObjectItemFromXml(xmlReader, xmlReader.GetAttribute(xmlObjectPart.NameAttribute), 
                    ParamListByName(this, xmlReader.GetAttribute(xmlObjectPart.NameAttribute), true), xmlObjectPart, 0);
        }

        /// <summary>
        /// Copies every column of the row as text into child list "key", records the data set name
        /// as DSID, and keeps the row as source for the XML type attribute.
        /// </summary>
        public void IncludeDataRow(string key, DataRow dataRow)
        {
            // A null row is ignored. Entries already under the key stay unless a column overwrites
            // them; columns Id and Name holding 5 and "A" give Id="5", Name="A" and DSID. The
            // row's table must belong to a DataSet.
            if (dataRow != null)
            {
                var keyParamList = ParamListByName(key, true);
                keyParamList.SetParam("DSID", dataRow.Table.DataSet.DataSetName);
                keyParamList.SourceObject = dataRow;
                foreach (DataColumn c in dataRow.Table.Columns)
                    keyParamList[c.ColumnName] = dataRow[c].ToString();
            }
        }

        
        /// <summary>
        /// Shallow copy: child ParamLists end up shared by both lists, and target keys absent from
        /// source remain.
        /// </summary>
        private void CopyData(ParamList source, ParamList target)
        {
            foreach (DictionaryEntry d in source) 
                target[d.Key] = d.Value;
        }

        /// <summary>
        /// Rules are "target=source" parts split on any character of separator; "A=B;C=X.Y" with
        /// ";" sets target A from source B and target C from entry Y of child X. Each non-empty
        /// part must contain "=". Rules run in order, so within one list a later rule sees earlier
        /// results.
        /// </summary>
        private void CopyData(ParamList source, ParamList target, string copyData, string separator)
        {
            if (!string.IsNullOrEmpty(copyData))
            {
                foreach (var part in copyData.Split(separator.ToCharArray()))
                    if (!string.IsNullOrEmpty(part))
                    {
                        var i = part.IndexOf("=", StringComparison.Ordinal);
                        target.SetParam(part.Substring(0, i), source.GetParam(part.Substring(i+1)));
                    }
            }
        }

        public void CopyData(string copyData, string separator)
        {
            CopyData(this, this, copyData, separator);
        }
        
        public void CopyDataToParamList(ParamList target)
        {
            CopyData(this, target);
        }

        public void CopyDataToParamList(ParamList target, string copyData, string separator)
        {
            CopyData(this, target, copyData, separator);
        }

        public void CopyDataFromParamList(ParamList source, string copyData, string separator)
        {
            CopyData(source, this, copyData, separator);
        }
        
        /// <summary>
        /// The entry holds DataSet XML, and the new DataSet is renamed from the DSID column of the
        /// first row of its Dataset table. An absent or empty entry returns null.
        /// </summary>
        public DataSet GetDataSet(string key)
        {
            DataSet dataSet = null;
            if (!string.IsNullOrEmpty(GetParam(key)))
            {
                dataSet = new DataSet(key);
                using (StringReader sr = new StringReader(GetParam(key)))
                {
                    dataSet.ReadXml(sr, XmlReadMode.Auto);
                    dataSet.DataSetName = dataSet.Tables["Dataset"]?.Rows[0]["DSID"]?.ToString();                        
                }
            }
            
            return dataSet;
        }
    }
}
