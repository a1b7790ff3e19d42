/*
 * Builds the serial query for one position component. Only "H" or "V" is accepted, and the check
 * is case-sensitive. ToString yields "(#LHO?)" or "(#LVO?)".
 */
using System;

namespace Alignment.DuoAlign.IntelligentLensSystem
{
    internal class ComponentQuery
    {
        private string direction;

        public ComponentQuery(string direction)
        {
            switch(direction)
            {
                case "H":
                case "V":
                    this.direction = direction;
                    break;
                default:
                    throw new ArgumentException("direction must be either H or V", "direction");
            }
        }

        public override string ToString()
        {
            return "("
                + "#L" + this.direction + "O?"
                + ")";
        }
    }
}
