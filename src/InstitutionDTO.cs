/*
 * Holds an institution's id, name, thumbnail content id, and two license counts.
 */
using UnityEngine;

public class InstitutionDTO
{
    public string id;
    public string name;
    public string thumbnailDataContentId;
    public int licenseCount;
    public int licenseActiveCount;
}
