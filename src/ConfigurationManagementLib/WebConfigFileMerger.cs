

/*
 * Merges the add entries of the appSettings and connectionStrings sections from one XML config
 * file into another, overwriting the target file in place. MergeWebConfig loads both documents,
 * runs the two section merges on the target in memory, and saves only after both have finished.
 * Each merge walks the source section's add elements and calls FindAddElement to look for a target
 * entry with the same key or name. It then updates that entry or appends a new one.
 */
using System.Xml;




namespace ConfigurationManagementLib

{
  class WebConfigComparer_dotnet

  { }

  class WebConfigComparer_dotnet_fwk

  { }

  public class WebConfigFileMerger

  {

    public static void MergeWebConfig(string sourceConfigPath, string targetConfigPath)
    {
      // Load the source and target configs
      XmlDocument sourceConfig = new XmlDocument();
      // With no resolver, external resources referenced by the file, such as a DTD, are not
      // fetched while loading.
      sourceConfig.XmlResolver = null;
      sourceConfig.Load(sourceConfigPath);

      XmlDocument targetConfig = new XmlDocument();
      targetConfig.XmlResolver = null;
      // If either load throws, the method exits before Save, so the target file is left untouched.
      targetConfig.Load(targetConfigPath);

      // Merge the appSettings sections
      MergeAppSettings(sourceConfig, targetConfig);

      // Merge the connectionStrings sections
      MergeConnectionStrings(sourceConfig, targetConfig);

      // Save the merged config
      targetConfig.Save(targetConfigPath);
    }

    private static void MergeAppSettings(XmlDocument sourceDoc, XmlDocument targetDoc)
    {
      // The path matches the first appSettings element anywhere in document order, not only one
      // directly under the root.
      XmlNode sourceAppSettings = sourceDoc.SelectSingleNode("//appSettings");
      XmlNode targetAppSettings = targetDoc.SelectSingleNode("//appSettings");

      // A section missing from either file is skipped; it is never created in the target.
      if (sourceAppSettings == null || targetAppSettings == null)
      {
        return;
      }

      // Only <add> entries are merged; a <remove> or <clear> in the source leaves the target's
      // entries as they are.
      foreach (XmlNode sourceNode in sourceAppSettings.ChildNodes)
      {
        if (sourceNode.NodeType == XmlNodeType.Element && sourceNode.Name == "add")
        {
          XmlElement sourceElement = (XmlElement)sourceNode;
          string key = sourceElement.GetAttribute("key");
          string value = sourceElement.GetAttribute("value");

          // Matches are searched in the live target, so duplicate source keys resolve to the last
          // one: source A=1 then A=2 appends A=1, then finds it and sets 2.
          XmlElement targetElement = FindAddElement(targetAppSettings, "key", key);
          if (targetElement != null)
          {
            // Only value is overwritten; any other attributes on the target entry stay.
            targetElement.SetAttribute("value", value);
          }
          else
          {
            XmlElement newElement = targetDoc.CreateElement("add");
            newElement.SetAttribute("key", key);
            newElement.SetAttribute("value", value);
            targetAppSettings.AppendChild(newElement);
          }
        }
      }
    }

    private static void MergeConnectionStrings(XmlDocument sourceDoc, XmlDocument targetDoc)
    {
      XmlNode sourceConnectionStrings = sourceDoc.SelectSingleNode("//connectionStrings");
      XmlNode targetConnectionStrings = targetDoc.SelectSingleNode("//connectionStrings");

      if (sourceConnectionStrings == null || targetConnectionStrings == null)
      {
        return;
      }

      // Only <add> entries are merged, as in appSettings.
      foreach (XmlNode sourceNode in sourceConnectionStrings.ChildNodes)
      {
        if (sourceNode.NodeType == XmlNodeType.Element && sourceNode.Name == "add")
        {
          XmlElement sourceElement = (XmlElement)sourceNode;
          string name = sourceElement.GetAttribute("name");
          string connectionString = sourceElement.GetAttribute("connectionString");

          XmlElement targetElement = FindAddElement(targetConnectionStrings, "name", name);
          if (targetElement != null)
          {
            // An existing entry keeps its own providerName; only the connection string changes.
            targetElement.SetAttribute("connectionString", connectionString);
          }
          else
          {
            XmlElement newElement = targetDoc.CreateElement("add");
            newElement.SetAttribute("name", name);
            newElement.SetAttribute("connectionString", connectionString);
            // A new entry keeps the source's providerName, when it has one.
            if (sourceElement.HasAttribute("providerName"))
            {
              newElement.SetAttribute("providerName", sourceElement.GetAttribute("providerName"));
            }
            targetConnectionStrings.AppendChild(newElement);
          }
        }
      }
    }

    private static XmlElement FindAddElement(XmlNode section, string attributeName, string attributeValue)
    {
      // Only direct children are scanned, and the first matching add wins.
      foreach (XmlNode child in section.ChildNodes)
      {
        XmlElement element = child as XmlElement;
        if (element != null && element.Name == "add" && element.GetAttribute(attributeName) == attributeValue)
        {
          return element;
        }
      }
      return null;
    }

  } // -- class

} // -- namespace
