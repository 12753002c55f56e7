namespace QualeNix.Staff;

/// <summary>Un oficio: su nombre y lo que hace (el texto de su casilla).</summary>
public sealed record StaffPerkDef(StaffPerk Perk, StaffRole Role, string Name, string Base);

/// <summary>Los nombres de los puestos y de los oficios, para la pantalla y las noticias.</summary>
public static class StaffPerks
{
    public static string RoleName(StaffRole r) => r switch
    {
        StaffRole.Director => "Director",
        StaffRole.CoachPitcheo => "Coach de Pitcheo",
        StaffRole.CoachBateo => "Coach de Bateo",
        _ => "Scout",
    };

    /// <summary>El oficio es su casilla del árbol: mismo nombre, mismo efecto.</summary>
    public static StaffPerkDef Def(StaffPerk p)
    {
        var d = StaffTree.Def(StaffTree.OficioOf(p));
        return new StaffPerkDef(p, d.Role, d.Name, d.Text);
    }
}
