/*
 * Holds a group's 3D view settings as text read from XML attributes: individual lights, the day
 * and night lighting sets, and the camera. The values are kept exactly as found in the file, and
 * CGroups.save writes them back under the same attribute names, so they are never parsed as
 * numbers or colours here. A day or night set built without an XML node gets two preset lights,
 * while a set built from a node holds only the lights listed in it.
 */
using System.Collections.Generic;
using System.Xml;
using Acquire;
using BraraRia.Playlist;
using BraraRia.Dialogues;
using BraraRia.Configuration;
namespace BraraRia.Classes;

public class CVisualisationLight
{
    /// <summary>
    /// Values are kept as strings. Position and lookingAt are comma-separated triples, such as
    /// "0,10,0".
    /// </summary>
    public string position = "0,0,0";
    public string lookingAt = "0,0,0";
    public string diffuseColour = "#ffffff";
    public string specularColour = "#ffffff";
    public string strength = "1";
    public string shadowAmbient = "0";
    public string shadowStrength = "1";
    public CVisualisationLight(XmlNode node)
    {
        position        = XmlHelper.GetValue(node, "position", "0,0,0");
        lookingAt       = XmlHelper.GetValue(node, "lookingat", "0,0,0");
        diffuseColour   = XmlHelper.GetValue(node, "diffusecolour", "#ffffff");             // diffuse colour in hex
        specularColour  = XmlHelper.GetValue(node, "specularcolour", "#ffffff");            // specular colour in hex
        strength        = XmlHelper.GetValue(node, "strength", "1");
        shadowAmbient   = XmlHelper.GetValue(node, "shadowambient", "0");
        shadowStrength  = XmlHelper.GetValue(node, "shadowstrength", "1");
    }
}

public class CVisualisationDayNight : List<CVisualisationLight>
{
    public string backgroundColour            = "#000000";
    public string ambientLightColour          = "#111111";
    public string hemisphereGroundColour      = "#444444";
    public string hemisphereSkyColour         = "#FFFFFF";
    public string hemisphereStrength          = "0.1";
    public string dome                        = "";
    /// <summary>
    /// isDay only changes the default background colour when the node is present. When the node is
    /// null, it also selects between the day and night preset lights.
    /// </summary>
    public CVisualisationDayNight(XmlNode node, bool isDay)
    {
        backgroundColour                      = XmlHelper.GetValue(node, "backgroundcolour",          isDay ? "#110000" : "#000000");
        ambientLightColour                    = XmlHelper.GetValue(node, "ambientlightcolour",        "#111111");
        hemisphereGroundColour                = XmlHelper.GetValue(node, "hemispheregroundcolour",    "#444444");
        hemisphereSkyColour                   = XmlHelper.GetValue(node, "hemisphereskycolour",       "#FFFFFF");
        hemisphereStrength                    = XmlHelper.GetValue(node, "hemispherestrength",        "0.1");
        dome                                  = XmlHelper.GetValue(node, "dome",                      "");
        if (node is not null)
        {
            // With a node present, only the lights written in the file are added. A node without
            // any light elements gives an empty set and no presets.
            foreach (XmlElement xmlLight in node.SelectNodes("light"))
            {
                CVisualisationLight light = new(xmlLight);
                Add(light);
            }
        }
        else
        {
            // default light
            CVisualisationLight light   = new(null);
            light.position              = isDay ? "0,0,0"               : "0,0,0";
            light.lookingAt             = isDay ? "0,0,0"               : "0,0,0";
            light.diffuseColour         = isDay ? "#ffffff"             : "#202020";
            light.specularColour        = isDay ? "#ffffff"             : "#FFFFFF";
            // Night presets have strength "0", so both lights are off at night unless the file
            // supplies its own.
            light.strength              = isDay ? "1"                   : "0";
            light.shadowAmbient         = isDay ? "1"                   : "1";
            light.shadowStrength        = isDay ? "1"                   : "0";
            Add(light);
            // slight offset midday light
            light                       = new(null);
            light.position              = isDay ? "0,10,0"              : "0,10,0";
            light.lookingAt             = isDay ? "0,0,0"               : "0,0,0";
            light.diffuseColour         = isDay ? "#ffffff"             : "#ffffff";
            light.specularColour        = isDay ? "#ffffff"             : "#FFFFFF";
            light.strength              = isDay ? "1"                   : "0";
            light.shadowAmbient         = isDay ? "1"                   : "1";
            light.shadowStrength        = isDay ? "0"                   : "0";
            Add(light);
        }
    }
}

public class CVisualisationCamera
{
    /// <summary>
    /// Start is a comma-separated triple. Angle and elevation are single values kept as text, with
    /// defaults of "180" and "30".
    /// </summary>
    public string start = "0,0.6,0.5";
    public string angle = "180";
    public string elevation = "30";
    public CVisualisationCamera(XmlNode node)
    {
        start       = XmlHelper.GetValue(node, "start", "0,0.6,0.5");
        angle       = XmlHelper.GetValue(node, "angle", "180");
        elevation   = XmlHelper.GetValue(node, "elevation", "30");
    }
}
