/*
 * Wraps a list of institution records that starts empty, so it is not null after construction.
 */
using System.Collections.Generic;
using UnityEngine;

public class Institutions
{
    public List<InstitutionDTO> items = new List<InstitutionDTO>();
}
