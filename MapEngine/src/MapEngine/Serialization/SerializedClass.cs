/*
 * Provides the XML save and load helpers shared by the serialized map data classes, built on an
 * XmlSerializer for the concrete type given as T. Subclasses implement Save by passing themselves
 * to the protected generic Save. Their static Load methods forward to the generic Load, which
 * reads from either a file path or a Unity TextAsset.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;

namespace MapEngine.Serialization
{
    public abstract class SerializedClass
    {
        public abstract void Save(string filename);

        protected void Save<T>(string filename, T instanceToSave)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            // Backslashes become forward slashes, which every platform reads as a separator.
            filename = filename.Replace('\\', '/');

            // Creates the target directory first when the path names one, so saving into a new
            // folder works; a bare file name is written relative to the working directory.
            if (!string.IsNullOrEmpty(Path.GetDirectoryName(filename)) && !Directory.Exists(Path.GetDirectoryName(filename)))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));

            // Appends the extension only when absent, so "level" and "level.xml" both produce
            // level.xml.
            if (!filename.EndsWith(".xml"))
                filename += ".xml";

            using (StreamWriter writer = new StreamWriter(filename))
            {
                if (writer != null)
                {
                    serializer.Serialize(writer, instanceToSave);
                    writer.Close();
                }
            }
        }

        protected static T Load<T>(string filename) where T : SerializedClass
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            T loadedInstance = null;
            filename = filename.Replace('\\', '/');

            // A missing file gives null rather than an exception, so callers must check the
            // result.
            if (File.Exists(filename))
            {
                StreamReader reader = new StreamReader(filename);
                if (reader != null)
                {
                    loadedInstance = serializer.Deserialize(reader) as T;
                    reader.Close();
                }
            }

            return loadedInstance;
        }

        /// <summary>
        /// Parses XML text already held in a TextAsset, such as one loaded from Resources, without
        /// touching the file system.
        /// </summary>
        protected static T Load<T>(TextAsset xmlData) where T : SerializedClass
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            T loadedInstance = null;

            using (TextReader reader = new StringReader(xmlData.text))
            {
                loadedInstance = serializer.Deserialize(reader) as T;
            }

            return loadedInstance;
        }
    }
}
