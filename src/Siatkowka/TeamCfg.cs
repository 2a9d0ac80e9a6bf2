/*
 * Plain data holder for a team's code, name, kit strings and side.
 */
namespace Siatkowka {
  public class TeamCfg {
    public string code, name;
    public string shirt, trim, shorts;
    public string number;
    public string shoe;
    public float side;
  }
}
