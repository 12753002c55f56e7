/*
 * Holds the in-game encyclopedia text as two static, read-only-reference lookup tables: one maps
 * stat abbreviations to their full Spanish names, and the other maps entry keys to `HelpEntry`
 * objects. Most entries are built through the private helper `E`, which turns a title, a tip and
 * three strings into an entry with three fixed section headings. The duel entry is built directly
 * with its own list of headed sections. All text is in static initializers, so it is built once,
 * when the class is first used, and no method has to be called beforehand. Callers read both
 * tables by key, so a key has to be spelled exactly as it appears here.
 */
namespace Alnora.Game.Ui;

/// <summary>
/// Textos de la enciclopedia: un bloque por ficha y un sistema por abreviatura.
/// Casi todas las fichas siguen la misma tabla de tres frases: «Qué es»,
/// «Qué lo cambia» y «Qué afecta en el juego».
/// </summary>
public static class HelpTexts
{
    /// <summary>
    /// Heading for the first section of every entry made by `E`. Being `const`, it is inlined where
    /// it is used and is available however the static fields below are ordered. Changing the
    /// wording renames that section in every three-part entry, but not in "duelo", which spells out
    /// its own headings.
    /// </summary>
    private const string Es = "Qué es";
    /// <summary>
    /// Heading for the second section that `E` emits. It labels the `changes` argument, so every
    /// entry built through `E` shows this heading over whatever was passed in that position.
    /// </summary>
    private const string Cambia = "Qué lo cambia";
    /// <summary>
    /// Heading for the third and last section that `E` emits, paired with the `affects` argument.
    /// </summary>
    private const string Afecta = "Qué afecta en el juego";

    /// <summary>
    /// Builds one encyclopedia entry. The title and tip are passed straight to `HelpEntry`, and the
    /// last three strings are paired, in fixed order, with the three heading constants. For
    /// example, `E("Moral", tip, a, b, c)` produces the sections (Es, a), (Cambia, b) and (Afecta,
    /// c). All five parameters are strings, so the compiler cannot catch two arguments swapped by
    /// mistake; the text would simply appear under the wrong heading. Each call creates a new
    /// `HelpEntry`, so no two keys share an instance.
    /// </summary>
    private static HelpEntry E(string title, string tip, string what, string changes, string affects) =>
        new(title, tip,
        [
            (Es, what),
            (Cambia, changes),
            (Afecta, affects),
        ]);

    /// <summary>
    /// Maps each abbreviation shown in stat tables to its full Spanish name. The dictionary uses
    /// the default comparer, which is ordinal and case-sensitive, so "HR" is found but "hr" is not.
    /// Looking up a missing key through the indexer throws `KeyNotFoundException`, while
    /// `TryGetValue` returns false. Entries are written with indexer syntax, so a repeated key
    /// silently replaces the earlier value instead of throwing. Two different keys can share a
    /// value, as "J" and "G" both do. `readonly` fixes only the field's reference; entries can
    /// still be added or changed at run time.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> Abbr = new()
    {
        // Batea y lanza
        ["J"] = "Juegos",
        ["G"] = "Juegos",
        ["VB"] = "Veces al bate",
        ["C"] = "Carreras",
        ["H"] = "Hits",
        ["2B"] = "Dobles",
        ["3B"] = "Triples",
        ["HR"] = "Jonrones",
        ["CI"] = "Carreras impulsadas",
        ["BB"] = "Bases por bolas",
        ["K"] = "Ponches",
        ["BR"] = "Bases robadas",
        ["AVE"] = "Promedio de bateo",
        ["OBP"] = "Promedio de embasado",
        ["SLG"] = "Slugging",
        ["OPS"] = "OBP + SLG",
        ["JJ"] = "Juegos lanzados",
        ["JI"] = "Juegos iniciados",
        ["JG"] = "Juegos ganados",
        ["JP"] = "Juegos perdidos",
        ["JS"] = "Juegos salvados",
        ["EL"] = "Entradas lanzadas",
        ["CL"] = "Carreras limpias",
        ["PCL"] = "Carreras limpias por 9 entradas",
        ["WHIP"] = "Embasados por entrada",
        ["K/9"] = "Ponches por 9 entradas",
        ["LZ"] = "Lanzamientos",
        ["E"] = "Errores",
        ["DEC"] = "Decisión del lanzador",
        ["SN"] = "Serie Nacional",
        ["EQ"] = "Equipo",
        ["POS"] = "Posición",
    };

    /// <summary>
    /// Maps each encyclopedia key to its entry. Keys are lowercase ASCII without accents, such as
    /// "quimica" for the title "Química". A key does not have to match its title: "defensa" is
    /// titled "Fildeo" and "circulo" is titled "La ventana de tiempo", so callers must use the
    /// exact key. The banner comments only group the source text. `Dictionary` does not promise any
    /// enumeration order, so a list of entries should not depend on insertion order. As in `Abbr`,
    /// a repeated key replaces the earlier entry, and a missing key throws on the indexer. Most
    /// entries go through `E`. The "duelo" entry calls `HelpEntry` directly with six headed
    /// sections, which shows that an entry can carry any number of (heading, text) pairs. Some
    /// texts contain worked formulas. For example, the "ritmo_esperado" Ritmo rule with G = 1, J =
    /// 1 and 89 games remaining gives 1 + 89 × 6 / 11, about 49.5 wins, instead of the 90-0 that a
    /// plain pace would project.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<string, HelpEntry> All = new()
    {
        // ---------------- Personalidad, moral y química ----------------
        ["personalidad"] = E("Personalidad",
            "Su carácter: mueve su moral, la química, lo que pide al firmar y cómo juega.",
            "Cada jugador tiene una de cinco personalidades: Líder, Profesional, Guerrero, Estrella o Bonchero. Ninguna es mejor que otra: todas traen dos ventajas y dos defectos, que ves en su Ficha. Siempre la ves, también en los rivales.",
            "Nada: nace con ella y no cambia en toda su carrera.",
            "Cómo sube y baja su moral, cuánta química aporta al equipo, lo que pide al firmar, lo rápido que se desarrolla y cómo juega en el terreno: cuánto arriesga al correr, sus errores y su temple bajo presión."),

        ["lider"] = E("Líder",
            "Suma química y calma al equipo en las derrotas. Cambiarlo baja la moral de todos.",
            "Una de las cinco personalidades: el que tira del vestuario. Nace con más Liderazgo.",
            "Nada: es su carácter de por vida. Con los años pesa más: un Líder veterano aporta todavía más química.",
            "Sube la química del equipo y, mientras esté en tu roster, las derrotas les bajan menos la moral a sus compañeros. Corre con cautela y bajo presión mantiene la calma en el terreno. Suele pedir una promesa en su contrato y, si no la cumples, su moral cae. Si lo cambias a otro equipo, la moral de todo tu roster baja."),

        ["profesional"] = E("Profesional",
            "Se desarrolla más rápido y su moral casi no se mueve. No suma química; sigue al dinero.",
            "Una de las cinco personalidades: el que va a lo suyo y trabaja. Su moral apenas se mueve, en las buenas y en las malas.",
            "Nada: es su carácter de por vida.",
            "Crece más rápido y, de joven, su Potencial puede subir. No aporta química. La región no le importa: no hace descuento por jugar en casa ni cobra más por irse lejos, y renueva o se marcha según el dinero. En el terreno es el más cuidadoso al correr y comete menos errores."),

        ["guerrero"] = E("Guerrero",
            "Crece bajo presión y vuelve antes de lesiones, pero se lesiona más y sufre las derrotas.",
            "Una de las cinco personalidades: el que se faja en los momentos duros.",
            "Nada: es su carácter de por vida. Lo que lo enciende son los turnos de presión.",
            "Bajo presión gana Sangre fría y fildea mejor, y sus lesiones duran menos. Corre agresivo y sale más rápido de home. A cambio se lesiona más a menudo y cada derrota le baja más la moral."),

        ["estrella"] = E("Estrella",
            "Rinde más en los juegos grandes, pero cobra más, exige jugar y choca con otras estrellas.",
            "Una de las cinco personalidades: el que quiere los focos.",
            "Nada: es su carácter de por vida. Brilla en los juegos grandes: la postemporada y cualquier juego en que uno de los dos equipos esté entre los 4 primeros de su zona.",
            "En esos juegos suma a Contacto y Poder (si batea) o a Control y Velocidad (si lanza), y de joven llega antes a su techo. Pide más dinero y suele exigir una promesa de rol. Si no juega, su moral se desploma, y varias Estrellas en el mismo roster bajan la química."),

        ["bonchero"] = E("Bonchero",
            "Alegra el vestuario y firma barato en casa, pero es irregular y se desarrolla lento.",
            "Una de las cinco personalidades: el alma de la fiesta. Su moral tiende a quedarse alta y las derrotas le pesan poco.",
            "Nada: es su carácter de por vida.",
            "Suma química y firma más barato para jugar en su región. Pero se desarrolla más lento, de joven su Potencial puede bajar y rinde más irregular de un juego a otro. En el terreno comete más errores y a veces no corre a fondo un rodado flojo."),

        ["moral"] = E("Moral",
            "Cómo está el jugador. Sube con victorias y minutos; afecta su rendimiento y si renueva.",
            "Su estado de ánimo, en cinco palabras: Encendido, Contento, Normal, Molesto o Quemado. La flecha dice si va subiendo o bajando.",
            "Cada jornada: las victorias la suben y las derrotas la bajan (más contra un rival fuerte o en una rivalidad), jugar la sube y quedarse en el banco la baja, una promesa rota la hunde y jugar en su región la sube un poco. Con el tiempo vuelve hacia Normal (un Bonchero, hacia Contento). La personalidad cambia cuánto pesa cada cosa.",
            "Un jugador contento rinde por encima de sus atributos y sube la química del equipo; uno Molesto o Quemado rinde menos y no quiere renovar."),

        ["quimica"] = E("Química",
            "El ambiente del equipo. Una química alta da un pequeño empujón a todos en cada juego.",
            "El ambiente del vestuario: Excelente, Buena, Normal, Tensa o Rota.",
            "La suben los Líderes y los Boncheros, el mejor Liderazgo del roster y la moral media del equipo; la bajan varias Estrellas juntas. Se calcula con el roster que tienes en cada momento.",
            "Mueve el \"día\" de todos tus jugadores: con buena química rinden un poco más en cada juego, y con la química rota, un poco menos."),

        ["region"] = E("Región preferida",
            "Donde quiere jugar. En su región está más contento y pide menos dinero.",
            "Cuba se divide en tres regiones de preferencia (Occidente, Centro y Oriente), distintas de las dos zonas del campeonato. Casi siempre es la región donde nació.",
            "Nada: la trae de nacimiento.",
            "Jugando en su región su moral sube un poco cada jornada, y lejos de ella baja un poco. Pide menos dinero para jugar en casa y más para irse lejos (al Profesional le da igual). No le deja vetar un cambio."),

        ["promesa"] = E("Promesa",
            "Lo que le prometiste al firmarlo. Si no la cumples, su moral baja cada jornada.",
            "Un contrato puede llevar una promesa: Titular, o Abridor en la rotación. Líderes y Estrellas suelen pedirla.",
            "Se pacta al firmar y viaja con el contrato si lo cambias a otro equipo.",
            "Si un titular prometido se queda fuera de la alineación dos jornadas seguidas o más, o un lanzador con promesa de rotación no está entre tus cinco abridores, su moral baja cada jornada."),

        ["contrato"] = E("Contrato",
            "Salario por temporada y años que le quedan. Al vencer, renueva o se va como agente libre.",
            "Lo que cobra cada temporada (en millones de CUP), las temporadas que le quedan y, a veces, una promesa.",
            "Cada receso pierde un año. Lo que pide al renovar o firmar depende de su calidad y su edad, de su región y de su personalidad.",
            "Su salario cuenta en tu tope de 100 M. Al vencer renueva si tu nómina lo permite y él quiere (moral, región y personalidad); si no, se va a la agencia libre."),

        ["contrato_novato"] = E("Contrato de novato",
            "Al subir del Sub-23 sin contrato firma uno de novato según su Potencial, por 3 años.",
            "El contrato que firma un jugador del Sub-23 que sube a la nómina sin contrato: 3 temporadas y sin promesa.",
            "Su Potencial: cuanto más alta la letra, más cobra. Si ya tenía contrato (porque lo habías bajado), conserva el suyo.",
            "Su salario entra en tu tope al subir. Para subirlo necesitas un cupo libre en el roster y espacio bajo el tope."),

        ["potencial"] = E("Potencial",
            "Hasta dónde puede llegar (A–D). Se revisa cada receso y queda fijo a los 27 años.",
            "El techo del jugador, en una letra: A, B, C o D. No es lo que vale hoy, sino lo que puede llegar a valer.",
            "Cada receso se revisa y puede moverse una letra; a los 27 años queda fija. La Inteligencia de juego y la personalidad marcan el ritmo.",
            "Los jóvenes se acercan a ese techo cada receso (mucho antes de los 22, poco después de los 25) y pasados los 30 empiezan a bajar. De un rival poco conocido ves dos letras, como \"A–B\"."),

        // ---------------- Atributos 1–20, rangos y splits ----------------
        ["escala"] = E("Escala 1–20", "Atributos de 1 a 20, con colores de rojo (bajo) a verde (alto).",
            "Todos los atributos se muestran de 1 a 20. El color ayuda a leerlos rápido: rojo, naranja, ámbar, verde claro y verde, de menos a más.",
            "Los atributos cambian con el desarrollo de cada receso: los jóvenes crecen y los veteranos bajan.",
            "No hay una nota global del jugador: se le juzga por sus atributos y por el informe del scout."),

        ["rangos"] = E("Rangos y \"Conocido\"", "De un rival ves un rango. Se estrecha cada vez que juegas contra él.",
            "De tus jugadores ves los números exactos; de los rivales, un rango (por ejemplo 11–15) que siempre contiene el valor real. \"Conocido\" dice cuánto sabes de él.",
            "Cada juego contra él lo estrecha un poco. Al firmarlo, recibirlo en un cambio o elegirlo en el draft, sus números pasan a ser exactos.",
            "Firmar o pedir a un rival es una apuesta: puede valer el extremo alto del rango o el bajo."),

        ["informe_scout"] = E("Informe del scout", "Lo que tu cuerpo técnico sabe de él, en pocas palabras.",
            "Una a tres frases de tu cuerpo técnico sobre el jugador: dónde rinde, sus puntos fuertes y sus puntos débiles.",
            "Lo que sabes de él: si lo conoces poco, el informe lo dice.",
            "Nada por sí mismo: es tu guía para juzgarlo, porque el juego no da una nota global."),

        ["splits"] = E("vs Z / vs D", "Z = contra zurdos, D = contra derechos. En el duelo cuenta el del lanzador de hoy.",
            "Contacto y Poder tienen dos valores a la vista: contra lanzadores zurdos (Z) y contra derechos (D).",
            "La mano con que batea: casi siempre rinde mejor contra el brazo contrario; un ambidiestro apenas nota diferencia.",
            "En cada turno se usa el valor contra la mano del lanzador que tiene delante, así que elegir a quién alinear contra un zurdo importa."),

        // ---------------- Bateo ----------------
        ["contacto"] = E("Contacto", "El ancho de tu ventana de tiempo al batear: con más Contacto, más margen para darle.",
            "La habilidad de poner la bola en juego a tiempo.",
            "El desarrollo de cada receso y, en cada juego, el \"día\" del jugador y la presión. Tiene dos valores: contra zurdos y contra derechos.",
            "Al batear pulsas K cuando llega la bola: el Contacto da el margen de tiempo para un Contacto sólido y, algo más allá, para uno débil. Una recta muy rápida estrecha ese margen, y los quiebres y los cambios de velocidad lo complican. En los juegos simulados pasa lo mismo con el bateador de la IA."),

        ["poder"] = E("Poder", "La fuerza de la bola al salir del bate: más Poder, más extrabases y jonrones.",
            "La fuerza con que sale la bola del bate.",
            "El desarrollo de cada receso y el \"día\" del jugador. Tiene dos valores: contra zurdos y contra derechos.",
            "Solo decide lo fuerte y lejos que sale la bola cuando le das; el momento lo pones tú y el margen lo da el Contacto. No hay swing de poder."),

        ["ojo"] = E("Ojo (retirado)", "El Ojo ya no existe: los bateadores tienen Contacto, Poder, Velocidad, Fildeo y Brazo.",
            "Un atributo antiguo del bateador, retirado con el duelo desde arriba.",
            "Nada.",
            "Ahora lees tú el lanzamiento: ves la bola venir y decides si tirarle. Los bateadores tienen cinco atributos: Contacto, Poder, Velocidad, Fildeo y Brazo."),

        // ---------------- Corredor y fildeo ----------------
        ["velocidad"] = E("Velocidad (corredor)", "Lo rápido que corre: hits de cuadro, más bases, robos y alcance en defensa.",
            "Lo rápido que corre de home a primera y entre bases. Los zurdos salen un poco antes.",
            "La edad: crece de joven y baja con los años.",
            "Decide si un rodado es hit de cuadro, cuántas bases toma y si el robo de segunda sale bien contra el Fildeo del receptor. Los corredores rápidos se arriesgan más solos. En defensa, llega a más bolas."),

        ["defensa"] = E("Fildeo", "Alcance y manos: llega a más bolas y comete menos errores. Fuera de posición baja.",
            "El guante en un número: reacción, alcance, manos y doble play. El tiro lo pone el Brazo.",
            "El desarrollo de cada receso. Jugar fuera de su posición le resta, sobre todo como receptor o campo corto.",
            "Más Fildeo: reacciona antes, llega a más bolas y comete menos errores. Un receptor con buen Fildeo además frena robos."),

        ["brazo"] = E("Brazo", "La fuerza y la puntería de sus tiros: con más Brazo la bola llega antes y más derecha a la base.",
            "Fuerza y precisión del tiro en un número. No hay medidor: el atributo decide.",
            "La edad: crece de joven y baja con los años. Pesa más en el receptor, el campo corto, la tercera y el jardín derecho.",
            "Cuando tiras a una base, el Brazo decide lo rápido que llega la bola y lo cerca que cae del guante. Un tiro algo desviado obliga a estirarse o a salir de la base y el corredor puede llegar quieto; uno muy desviado se va y es error."),

        // ---------------- Lanzador ----------------
        ["velocidad_lanz"] = E("Velocidad (lanzador)", "Lo rápido que llega la bola al plato: el bateador tiene menos tiempo para pulsar.",
            "Las millas de sus tres lanzamientos (cada uno en su rango: de la bombita, lentísima, a la recta).",
            "El cansancio la va bajando durante el juego; en los juegos grandes, una Estrella suma.",
            "Más Velocidad: la bola llega antes al plato y una recta rápida estrecha la ventana del bateador. Cuando lanzas tú, el Esfuerzo del medidor la sube o la baja un poco."),

        ["control"] = E("Control", "Precisión: con menos Control, la bola se aleja más del punto final que elegiste.",
            "La precisión del lanzador.",
            "El cansancio lo baja y, en los juegos grandes, una Estrella suma.",
            "Eliges el punto final y la bola acaba a su alrededor: con más Control la dispersión es menor. También ensancha la franja de soltar del medidor."),

        ["movimiento"] = E("Movimiento", "Cuánto quiebran sus tres lanzamientos: más Movimiento, formas más exageradas.",
            "El quiebre de todos sus lanzamientos, de la curva al nudillo (un solo valor para los tres).",
            "El desarrollo de cada receso y la edad; en cada juego, el \"día\" y, en los juegos grandes, una Estrella. El Esfuerzo del medidor lo afila y una bola colgada pierde parte.",
            "Con más Movimiento la curva sale más abierta, el slider y el cutter quiebran más y el nudillo revolotea más: al bateador le cuesta más. La recta y el sinker no quiebran, así que no les cambia nada."),

        ["resistencia"] = E("Resistencia", "Cuántos lanzamientos aguanta y lo rápido que se recupera entre jornadas.",
            "El aguante del brazo.",
            "El desarrollo de cada receso y la edad.",
            "Con más Resistencia aguanta más lanzamientos antes de cansarse y se recupera antes entre jornadas. Los de Resistencia alta son abridores; los demás, relevistas."),

        // ---------------- Comunes ----------------
        ["sangre_fria"] = E("Sangre fría", "Cómo responde bajo presión: 7.ª entrada en adelante, corredores en posición, postemporada.",
            "El temple en los turnos de presión.",
            "El desarrollo. Un Guerrero suma bajo presión.",
            "En los turnos de presión, al bateador le ensancha o le estrecha un poco la ventana de tiempo. Por debajo de lo normal, el jugador se encoge."),

        ["liderazgo"] = E("Liderazgo", "El mejor líder del equipo sube la química de todos.",
            "La voz que tiene en el vestuario.",
            "Crece con los años hasta pasados los 30. Los Líderes nacen con más.",
            "Solo cuenta el mejor Liderazgo de tu roster: sube (o baja) la química de todo el equipo."),

        ["consistencia"] = E("Consistencia", "Cuánto cambia su rendimiento de un juego a otro. Más alta, más parejo.",
            "Cada juego, cada jugador tiene un \"día\": puede rendir por encima o por debajo de sus atributos. La Consistencia dice cuánto varía ese día.",
            "El desarrollo. La moral y la química mueven el centro de ese día; un Bonchero varía más.",
            "Con mucha Consistencia rinde casi siempre igual; con poca, alterna juegos brillantes y juegos flojos."),

        ["inteligencia"] = E("Inteligencia de juego", "Acelera su desarrollo. En el duelo ya no cuenta.",
            "Lo que entiende del juego y su ética de trabajo.",
            "El desarrollo de cada receso.",
            "Los jóvenes con más Inteligencia se desarrollan más rápido. En el duelo desde arriba no cuenta: lo deciden la bola, su movimiento y su velocidad."),

        ["durabilidad"] = E("Durabilidad", "Riesgo de lesión en cada juego. Más alta, menos lesiones.",
            "Lo resistente que es su cuerpo.",
            "Empieza a bajar a partir de los 30 años.",
            "Después de cada juego hay una pequeña probabilidad de lesión, mayor con poca Durabilidad (y mayor para un Guerrero)."),

        // ---------------- Conceptos del juego ----------------
        ["cansancio"] = E("Cansancio", "Un brazo cansado pierde Control y Velocidad. Se recupera descansando jornadas.",
            "Lo cargado que está el brazo del lanzador, en porcentaje.",
            "Cada lanzamiento lo sube; después del juego se arrastra (más el de los relevistas) y cada jornada baja según su Resistencia.",
            "Le baja Control y Velocidad: la bola se desvía más y llega más lenta. Un abridor necesita llegar casi descansado; un relevista aguanta algo más. En la Anotación, la batería de 8 casillas se vacía y pasa de verde a rojo: FRESCO, BIEN, CANSADO, AGOTADO."),

        ["lesion"] = E("Lesión", "No puede jugar durante N jornadas. Se cura una jornada cada día de juego.",
            "Un jugador lesionado no juega durante las jornadas que dice su Ficha.",
            "Se cura una jornada por cada jornada que pasa. La Durabilidad decide cuántas veces se lesiona, y un Guerrero vuelve antes.",
            "Si estaba en tu alineación o rotación, se le cubre solo mientras se recupera, sin tocar el resto."),

        ["tope"] = E("Tope salarial", "Tu nómina no puede pasar de 100 M CUP: bloquea fichajes, renovaciones, ascensos y cambios.",
            "El tope duro de 100 M CUP, igual para los 16 equipos.",
            "Cuenta el salario de tu roster y el de los jugadores que bajaste al Sub-23 con contrato.",
            "Ningún fichaje, renovación, ascenso o cambio puede dejarte por encima. Los equipos de la IA se fijan además su propio objetivo, más bajo, así que suelen tener margen para negociar."),

        ["roster"] = E("Roster", "Máximo 25. Para avanzar necesitas un mínimo de lanzadores, de posición y 2 receptores.",
            "Los jugadores con los que compites: como máximo 25, normalmente 13 de posición y 12 lanzadores.",
            "Subir, bajar, liberar, firmar y cambiar jugadores.",
            "Para jugar necesitas un mínimo de lanzadores y de jugadores de posición, y 2 receptores. Si un cambio te deja fuera de las reglas no se bloquea, pero \"Avanzar\" queda bloqueado hasta que lo arregles."),

        ["sub23"] = E("Sub-23", "Tu reserva: hasta 15 jóvenes de 16 a 23 años. Solo cuenta en el tope quien tiene contrato.",
            "Tu equipo de reserva: hasta 15 jugadores de 16 a 23 años.",
            "Se llena con el draft y con la EIDE; tú subes, bajas y liberas.",
            "No cuentan en el tope hasta que suben al roster. Puedes subir a uno si hay cupo y espacio en el tope, y bajar a un menor de 24 (su contrato sigue contando)."),

        ["debe_subir"] = E("Debe subir", "Ya cumplió 24: súbelo en la pretemporada o se va como agente libre.",
            "Un jugador del Sub-23 que ya cumplió 24 años y no puede seguir en él.",
            "Su edad: pasa al cumplir 24.",
            "Tienes la pretemporada para subirlo al roster; si sigue en el Sub-23 al pulsar \"Iniciar temporada\", se va como agente libre."),

        ["eide"] = E("EIDE", "La escuela provincial: cada receso completa tu Sub-23 hasta 15 con jóvenes de 16 a 19.",
            "La escuela deportiva de tu provincia.",
            "Trabaja sola, cada receso, después del draft.",
            "Completa tu Sub-23 hasta 15 con jóvenes de 16 a 19 años de la provincia: primero lanzadores, luego las posiciones que falten."),

        ["subir_bajar"] = E("Subir, bajar y liberar", "Subir necesita cupo y tope. Bajar, solo a menores de 24 (su salario sigue contando).",
            "Los movimientos entre tu roster y el Sub-23.",
            "Lo decides tú, desde la Ficha o el Sub-23.",
            "\"Subir a la nómina\" pasa a un jugador al roster: necesita un cupo libre y espacio en el tope, y firma su contrato de novato si no tenía. \"Bajar al Sub-23\" solo vale para menores de 24, y su salario sigue contando. \"Liberar\" lo deja como agente libre y su salario sale del tope."),

        ["agentes_libres"] = E("Agentes libres", "Jugadores sin equipo. Se firman en receso o pretemporada, al salario que piden.",
            "Jugadores sin equipo: contratos que vencieron sin renovarse, o jugadores liberados.",
            "Lo que piden depende de su calidad, su edad, su región y su personalidad.",
            "Solo se firman en el receso y la pretemporada, al salario que piden, si cabe en tu tope. Al firmarlo ves sus atributos exactos. Los que nadie firma se van al empezar la temporada."),

        ["draft"] = E("Draft de novatos", "3 rondas, 48 picks, orden inverso a la tabla. Los no elegidos desaparecen.",
            "Cada receso, los 16 equipos eligen entre 4 prospectos de 16 a 19 años por provincia.",
            "El orden es el inverso de la tabla de la serie regular, el mismo en las 3 rondas. Los picks se pueden cambiar.",
            "Cada pick va al Sub-23 del equipo que lo elige; los que nadie elige desaparecen. Es obligatorio: la pretemporada no abre hasta cerrar el draft."),

        ["draft_rangos"] = E("Rangos del draft", "De un prospecto ves rangos. Si lo eliges tú, ves sus números exactos al instante.",
            "De los prospectos ves rangos y, si los conoces poco, dos letras de Potencial (\"A–B\").",
            "Los de tu provincia empiezan mejor conocidos.",
            "En cuanto eliges a uno, sus números pasan a ser exactos; los que eligen los rivales siguen en rangos."),

        ["mis_picks"] = E("Mis picks", "Tus turnos en este draft. \"vía\" + sigla = un pick que conseguiste en un cambio.",
            "Todos tus turnos en este draft, en orden.",
            "Los cambios: puedes recibir picks de otros equipos o ceder los tuyos.",
            "Un pick de otro equipo lleva \"vía\" y la sigla del equipo original. Si cediste los tuyos, puedes quedarte con menos de 3, o con ninguno."),

        ["sub23_exceso"] = E("Sub-23 por encima de 15", "Tras el draft tu Sub-23 puede pasar de 15; baja a 15 antes de iniciar la temporada.",
            "Durante el draft tu Sub-23 puede tener más de 15 jugadores.",
            "Al cerrar el draft, los equipos de la IA sueltan a sus prospectos de menor Potencial.",
            "Tú debes liberar o subir jugadores hasta quedarte en 15 antes de \"Iniciar temporada\"."),

        ["mi_lista"] = E("Mi lista", "Tu orden de preferencia: si no estás o se acaba tu tiempo, se elige por ella.",
            "En una liga en línea, tu lista ordenada de prospectos.",
            "La armas tú en la Mesa del draft.",
            "Si no estás conectado en tu turno o se acaba tu tiempo, se elige al primero disponible de tu lista, y elige la IA si la lista se agota."),

        ["ventana"] = E("Ventana de cambios", "Se puede cambiar en receso, pretemporada y hasta la jornada 45.",
            "El tiempo en que los cambios están abiertos.",
            "La fase de la temporada: abre en el receso y cierra después de la J45.",
            "Fuera de la ventana no se puede proponer ni aceptar ningún cambio: nunca en la postemporada ni durante el draft."),

        ["piezas"] = E("Piezas del cambio", "Hasta 3 piezas por lado: jugadores del Roster, del Sub-23 o picks de 2 drafts.",
            "Lo que va en cada lado del cambio: \"Ofreces\" y \"Pides\", hasta 3 piezas cada uno.",
            "Tú eliges las piezas en la Mesa de cambios.",
            "Los contratos y las promesas viajan con el jugador. Un prospecto del Sub-23 llega sin contrato, salvo que ya tuviera uno."),

        ["cambio_opinion"] = E("¿Qué opina el rival?", "Lo que piensa el otro GM: No le interesa, Se lo piensa o Acepta.",
            "Mientras armas la oferta, la aguja y la palabra dicen lo que piensa el GM rival: No le interesa, Se lo piensa o Acepta, con una frase suya.",
            "Cada pieza que pones o quitas. Él valora en secreto la calidad, la edad y el Potencial de cada jugador, lo que necesita su roster, el valor de los picks y su nómina. Si hay rivalidad, negocia más duro.",
            "Solo dice que sí cuando la palabra es \"Acepta\". No hay contraofertas ni límite de intentos: puedes probar las veces que quieras."),

        ["cambio_checks"] = E("Errores y avisos del cambio", "× bloquea el cambio (tope, ventana, piezas, clásico). ! se arregla después del cambio.",
            "Las líneas al pie del cambio: × es un error y ! es un aviso.",
            "Las piezas del cambio y la nómina y el roster de los dos equipos.",
            "Un × bloquea el cambio: pasarse del tope, fuera de la ventana, más de 3 piezas, un clásico o una pieza en revisión. Un ! (pasar de 25, un Sub-23 de más de 15, quedar corto en una posición) no lo bloquea: la IA se arregla sola y tú lo arreglas antes de avanzar."),

        ["picks"] = E("Picks", "Un pick vale más si es de primera ronda y de un equipo débil.",
            "Un turno en un draft futuro: rondas 1 a 3 de los dos próximos drafts.",
            "Su número exacto se conoce al terminar la serie regular; hasta entonces se proyecta con la tabla.",
            "Vale más uno de primera ronda, uno del próximo draft y uno de un equipo débil, porque elegirá antes."),

        ["ofertas"] = E("Ofertas", "Ofertas de otros equipos: acéptalas, recházalas o ábrelas en la Mesa para ajustarlas.",
            "Los otros equipos te mandan ofertas de vez en cuando mientras la ventana está abierta.",
            "Caducan a las pocas jornadas.",
            "Llegan a Cambios y al Buzón: puedes aceptarlas, rechazarlas o abrirlas en la Mesa para ajustarlas. Los equipos de la IA también cambian entre ellos."),

        // ---------------- Rivalidad y trato GM a GM ----------------
        ["rivalidad"] = E("Rivalidad",
            "Cordial, Tensa, Encendida o Clásico. Sube la presión y la moral y endurece los cambios.",
            "La relación entre dos equipos, en una palabra: Cordial, Tensa, Encendida o Clásico. Empieza en cero y la crea el juego solo.",
            "La suben los juegos ganados por una carrera o en extra-innings, los cruces de playoffs (más si la serie se alarga) y que te \"roben\" en el draft un prospecto que necesitabas. La bajan las palizas y las barridas, y una temporada sin nada que la avive la enfría un nivel.",
            "Tensa: los resultados pesan más en la moral y el GM negocia más duro. Encendida: además, todo el juego es de presión. Clásico: la moral se juega doble y no hay cambios entre los dos equipos."),

        ["trato_gms"] = E("Trato entre GMs",
            "Aquí decide el otro GM: puede aceptar, rechazar o devolverla cambiada.",
            "Un cambio con un equipo que dirige otra persona en tu liga en línea.",
            "Lo decide él: no hay aguja. Le llega a su Buzón y a Cambios.",
            "Puede aceptarlo, rechazarlo o devolverte una contraoferta. Hay una sola oferta abierta por pareja de equipos y valen las mismas reglas: ventana, tope, 3 piezas y nada con un clásico."),

        // ---------------- El duelo ----------------
        ["duelo"] = new HelpEntry("Cómo se juega el duelo",
            "Cada turno al bate es un solo lanzamiento, visto desde arriba.",
        [
            ("Un turno, un lanzamiento", "La cámara mira desde arriba el home y la lomita. El lanzador elige el tipo y el punto final; el bateador solo ve la bola venir. Tú juegas los dos lados de tus juegos. Desde arriba la bola no tiene altura: solo cuenta por dónde cruza el plato, de izquierda a derecha. La zona solo dice si la bola entra o no: no hay cuadros ni zonas calientes."),
            ("Al lanzar", "Cada lanzador tiene tres lanzamientos de diez (recta, slider, curva, cambio, sinker, cutter, splitter, nudillo, tirabuzón y bombita). Z, X y C los eligen, en el orden de los naipes de abajo a la izquierda. A y D mueven el punto final por el plato: un toque lo mueve un poco, y mantenida corre cada vez más rápido; W y S no hacen nada. La zona es la franja crema sobre el plato, y una línea de puntos en el suelo enseña el recorrido, con un punto rojo donde quiebra. Solo tú ves la franja y la línea; el bateador, nunca."),
            ("Medidor de lanzamiento", "K abre un arco alrededor de tu lanzador. La aguja sube: pulsa K para el Esfuerzo (más arriba, más millas; en el tope, también más dispersión) y el lanzador levanta la pierna. Luego baja: pulsa otra vez en la línea de soltar. La franja de la línea la da el Control; fuera de ella la bola se abre, y sin segunda pulsación sale descontrolada. Al soltar, la línea y el arco se borran."),
            ("Al batear", "Solo ves la bola y su sombra. Pulsa K para el swing: el bate llega un instante después, así que pulsa justo antes de que la bola llegue al plato. Mantén A o D hasta el momento del swing para mandarla hacia el jardín izquierdo o el derecho. Si no tiras: en la zona es ponche; fuera, boleto. Tirarle a una mala sale peor cuanto más lejos va. Después de un take o un swing fallido, la franja aparece un momento con «STRIKE» o «BOLA»; si le tiraste y fallaste, siempre dice «STRIKE»."),
            ("El resultado", "A tiempo es Contacto sólido; un poco antes o después, Contacto débil; lejos, Swing fallido (ponche). Una recta rápida deja menos margen; los que quiebran tarde o cambian de velocidad (el cambio, el splitter, la bombita) engañan más. Con la bola en juego la cámara se abre al parque y la jugada decide hit u out."),
            ("Teclas", "Teclado 1: WASD mueve, Z X C son los lanzamientos, K es la acción (medidor, swing) y B abre la BANCA (abajo a la derecha: robo, bateo y corrido, pitchout, lanzador y cambios; W y S eligen, K pulsa). Con la bola en juego, I J K L son el diamante (L 1.ª, I 2.ª, J 3.ª, K home): bateando mandas al corredor, fildeando tiras a esa base; E es ¡MANDA! bateando y el relevo fildeando, Q es FRENA bateando y cambia de fildeador fildeando. Teclado 2 hace lo mismo con las flechas y el teclado numérico (Num8 4 6 2 el diamante, Num2 la acción, Num/ * - los lanzamientos, Num7, Num9, Num0). Tab el box score. El siguiente turno empieza solo; Enter lo adelanta. F1 abre esta ayuda antes del lanzamiento."),
        ]),

        ["tablero"] = E("La zona", "La franja sobre el plato: solo dice si la bola entra o no.",
            "La zona de strike vista desde arriba: una franja crema tendida sobre el plato, tan ancha como el plato más la bola.",
            "Nada: es igual en todos los turnos.",
            "Solo cuenta por dónde cruza la bola de izquierda a derecha: dentro del ancho de la franja es strike; fuera, bola. Si no le tiras, en la zona es ponche y fuera, boleto. No hay cuadros ni zonas calientes: dónde entra no cambia el contacto. Una bola muy adentro puede golpear al bateador."),

        ["circulo"] = E("La ventana de tiempo", "El margen para pulsar K a tiempo. Lo da tu Contacto.",
            "El margen de tiempo alrededor del momento perfecto del swing.",
            "El Contacto contra la mano del lanzador, el \"día\" del jugador, la velocidad del lanzamiento y, bajo presión, la Sangre fría.",
            "Dentro del margen, Contacto sólido; algo fuera, Contacto débil; muy fuera, Swing fallido. Los quiebres, los cambios de velocidad y las bolas fuera de la zona lo complican."),

        ["dispersion"] = E("La dispersión", "Cuánto se puede desviar tu lanzamiento del punto final. La da el Control.",
            "Hasta dónde, a izquierda o derecha de tu punto final, puede acabar la bola.",
            "El Control, el cansancio y el medidor: soltar en la línea la cierra, fallar la franja o ir al tope la abre.",
            "Con poca dispersión pones la bola donde quieres; con mucha, una esquina puede convertirse en boleto o caer en el centro."),

        ["tipo_lanzamiento"] = E("Sus tres lanzamientos", "Z, X y C, en el orden de los naipes. Cada lanzador tiene tres de los diez, y cada uno vuela a su manera.",
            "Los tres lanzamientos de este lanzador, siempre distintos. Casi todos tienen recta; el nudillo, el tirabuzón y la bombita son raros.",
            "La Velocidad da las millas de cada uno; el Movimiento, cuánto quiebran; el Esfuerzo del medidor suma o resta un poco.",
            "La recta «el cohete» acelera al final; el slider «la L» quiebra tarde; la curva «el bumerán» sale abierta y vuelve; el cambio «freno de mano» flota a mitad; el sinker «la diagonal» sale de costado; el cutter «el quiebre seco» salta al final; el splitter «se muere» se frena; el nudillo «mariposa» revolotea, nunca igual; el tirabuzón «sacacorchos» gira en espiral; la bombita «el globo» flota lentísima. Todos acaban en el punto final que eliges."),

        ["al_bate"] = E("Al bate", "K justo antes de que la bola llegue; A o D mantenida elige la dirección.",
            "Bateando no apuntas nada: ves la bola y su sombra, y tienes un solo swing (K o un clic).",
            "Tu Contacto da el margen de tiempo; la velocidad del lanzamiento, lo rápido que llega la bola; cada tipo dibuja su recorrido y su estela.",
            "El bate tarda un instante en llegar: pulsa un poco antes de que la bola pase por el plato. Adelantado hala la bola, tarde la manda al lado contrario. Sin swing: en la zona, ponche; fuera, boleto."),

        ["medidor"] = E("Medidor de lanzamiento", "1.º K: el Esfuerzo. 2.º, en la línea: la Precisión. Sin el 2.º, se descontrola.",
            "El arco alrededor de tu lanzador que sale con K. La aguja sube y vuelve a bajar: dos pulsaciones.",
            "El Esfuerzo es lo alto que la paras al subir; con él el lanzador levanta la pierna. La franja alrededor de la línea la da el Control.",
            "Más Esfuerzo, más millas; en el tope, además, más dispersión, y muy poco Esfuerzo la frena. Soltar en la línea cierra la dispersión; fuera de la franja se abre, y sin segunda pulsación sale descontrolada."),

        ["lectura_swing"] = E("Lectura del swing", "A tiempo es lo mejor. Adelantado hala la bola; tarde la manda al lado contrario.",
            "Lo que dice el turno: a tiempo, adelantado o tarde, en milésimas.",
            "El momento en que pulsas K respecto al momento perfecto.",
            "A tiempo sale el mejor batazo. Adelantado o tarde llega con menos fuerza; además, adelantarse hala la bola y atrasarse la manda al lado contrario."),

        ["resultado"] = E("Contacto sólido, débil, fallido", "Sólido: a tiempo. Débil: un poco fuera de tiempo. Fallido: muy fuera.",
            "Cómo le diste a la bola, según tu tiempo, el lanzamiento y si estaba en la zona.",
            "Tu momento de swing, tu Contacto, la velocidad y el quiebre del lanzamiento, y lo lejos de la zona que iba.",
            "Con Contacto sólido o débil la bola sale al terreno y la jugada decide si es hit u out. Swing fallido es ponche."),

        ["calidad"] = E("Los datos del turno", "Lanzamiento, zona, tiempo, calidad del contacto y la bola al salir.",
            "La línea bajo el resultado: el tipo y las millas, si entró en la zona, tu tiempo (a tiempo, adelantado o tarde) y la calidad.",
            "Tu swing y el lanzamiento.",
            "La calidad y el Poder dan la velocidad de salida; el tiempo da el ángulo: tarde, por debajo de la bola; adelantado, rodado."),

        ["tomar"] = E("Dejarla pasar", "Sin swing: en la zona es ponche; fuera, boleto.",
            "No hacer swing: solo cuenta si la bola entró en la zona.",
            "Dónde acaba el lanzamiento.",
            "Un turno es un lanzamiento: si no le tiras, en la zona es ponche cantado y fuera, base por bolas."),

        ["mapa_zonas"] = E("Mapa de zonas (retirado)", "Ya no hay mapa de zonas: la bola entra o no entra.",
            "Las zonas fuertes y débiles del bateador, retiradas con el duelo desde arriba.",
            "Nada.",
            "Lo que hace difícil un lanzamiento es su movimiento y su velocidad, no dónde entra."),

        ["presion"] = E("Presión", "Turno de presión: cuenta la Sangre fría de bateador y lanzador.",
            "Un turno de presión: desde la 7.ª entrada, con corredores en segunda o tercera, en postemporada y en todo un juego contra un rival Encendido o Clásico.",
            "La entrada, los corredores, la fase y la rivalidad.",
            "Cuenta la Sangre fría del bateador y del lanzador, y la personalidad cambia cómo fildean."),

        ["robar"] = E("Robar segunda", "Sale el corredor de primera: su Velocidad contra el Fildeo del receptor.",
            "Con corredor en primera y segunda libre, lo mandas antes del lanzamiento (en la BANCA, B).",
            "La Velocidad del corredor, el Fildeo del receptor y si el lanzador tiró pitchout.",
            "Contra un pitchout casi siempre queda out; si no, gana el más rápido. Después sigue el mismo turno al bate."),

        ["bateo_corrido"] = E("Bateo y corrido", "El corredor sale con el lanzamiento: avanza más, pero si te ponchan suele quedar out.",
            "Con corredor en primera y segunda libre, el corredor sale con el lanzamiento (en la BANCA, B).",
            "Lo activas antes del lanzamiento; no se combina con Robar 2da.",
            "Si hay contacto, el corredor avanza más. Si te ponchan, la mayoría de las veces lo sacan en segunda (doble play); si no, se roba la base."),

        ["pitchout"] = E("Pitchout", "Tiras afuera a propósito para cazar al corredor que intenta robar.",
            "Con corredor en primera y segunda libre, lanzas afuera a propósito (en la BANCA, B) para que el receptor tire a segunda.",
            "Lo activas antes de lanzar.",
            "Si el corredor sale, casi siempre queda out. A cambio, le regalas una bola mala al bateador."),

        ["cambiar_lanzador"] = E("Cambiar lanzador", "Mete un relevista. El menú los ordena del más descansado al más cansado.",
            "Abrir tu bullpen (en la BANCA, B) y meter a otro lanzador.",
            "Quién está descansado: el menú va del más fresco al más cansado.",
            "El nuevo lanzador entra fresco. Un lanzador que ya salió no puede volver. Si no lo cambias tú, la IA lo hace cuando el abridor se cansa y trae al cerrador en los salvamentos."),

        ["jugada_vivo"] = E("La jugada en vivo", "I J K L = bases. Bateando mandas o frenas corredores; fildeando tiras a esa base.",
            "Con la bola en juego, I J K L son el diamante: L 1.ª, I 2.ª, J 3.ª, K home (en el Teclado 2, Num6, Num8, Num4 y Num2).",
            "Tú decides: si no pulsas nada, decide tu coach.",
            "Bateando, una base manda al corredor que va a ella, E manda a todos y Q frena a todos. Fildeando, una base tira allí, E al cortador y Q cambia de fildeador; WASD corre con tu fildeador. La personalidad de cada corredor lo hace más o menos atrevido."),

        ["errores"] = E("Errores y selección", "Error: el fildeador falla una bola jugable. Selección: sacan out a otro corredor.",
            "Un error es una bola jugable que el fildeador no controla o tira mal. \"Selección del fildeador\": la defensa prefiere sacar out a otro corredor.",
            "El Fildeo, la personalidad (el Bonchero falla más, el Profesional menos) y la presión.",
            "Con un error el bateador llega \"por error\" y cuenta en la columna E de la Anotación."),

        ["jugar_simular"] = E("Jugar o simular", "Juega duelo a duelo o simula al instante: el motor es el mismo.",
            "Antes de cada juego tuyo eliges: Jugar, Simular o Simular todos. Dentro del duelo, \"Simular resto\" termina el juego por ti.",
            "Lo decides tú en cada juego.",
            "Jugar es duelo a duelo; Simular lo resuelve al instante; Simular todos también simula tus próximos juegos. Los juegos simulados usan el mismo duelo y la misma física que los jugados."),

        // ---------------- Temporada ----------------
        ["jornadas"] = E("Jornadas y fases", "La temporada avanza por jornadas. Después: postemporada, receso, draft y pretemporada.",
            "El calendario del juego: nunca hay fechas, solo jornadas.",
            "Avanzas tú con la barra de abajo.",
            "La serie regular tiene 90 jornadas. Después vienen la postemporada, el receso (contratos, desarrollo y Potencial), el draft de novatos y la pretemporada (agentes libres, Sub-23 e \"Iniciar temporada\")."),

        ["tabla"] = E("La tabla", "G ganados · P perdidos · AVE promedio · DIF carreras a favor menos en contra.",
            "G y P son ganados y perdidos; AVE, el promedio de victorias; DIF, carreras anotadas menos permitidas; Racha, victorias (G) o derrotas (P) seguidas; U10, los últimos 10; Casa, el récord como local.",
            "Cada resultado.",
            "Los 4 primeros de cada zona van a la postemporada. Los empates se rompen por la serie particular y después por la diferencia de carreras."),

        ["postemporada"] = E("Postemporada", "Los 4 primeros de cada zona; 1.º vs 4.º y 2.º vs 3.º, todo al mejor de 7.",
            "Las series finales: clasifican los 4 primeros de cada zona.",
            "La tabla de la serie regular decide los cruces.",
            "En cada zona el 1.º juega con el 4.º y el 2.º con el 3.º; luego la final de zona y la gran final nacional. Todas las series son al mejor de 7 (2-3-2), con ventaja de local para el mejor sembrado."),

        ["ritmo_esperado"] = E("Ritmo y Esperado", "Tu récord a la J90: Ritmo por tu paso, Esperado por tus carreras. Al inicio tiran a .500.",
            "Dos proyecciones de tu récord a la J90 en la tarjeta Temporada y en la racha de la temporada. Ritmo sigue tu paso de victorias; Esperado, tus carreras anotadas y permitidas (fórmula pitagórica). Al principio los dos suman 10 juegos fantasma de .500, para que un 1-0 no diga 90-0.",
            "Ritmo = G + restantes × (G + 5) / (J + 10), con G ganados y J jugados. Esperado = G + restantes × CA^1,83 / (CA^1,83 + CP^1,83), con 10 juegos de carreras promedio de la liga sumados a CA y a CP. Cada resultado los mueve, y el peso de los juegos fantasma se diluye con la temporada.",
            "Nada en el juego: son lecturas. Te dicen si tu paso alcanza el corte de postemporada (el ritmo del 4.º de tu zona)."),

        ["abreviaturas"] = E("Abreviaturas", "VB veces al bate · CI impulsadas · BR robadas · EL entradas · PCL efectividad.",
            "Bateo: VB veces al bate, C carreras, H hits, 2B dobles, 3B triples, HR jonrones, CI impulsadas, BB bases por bolas, K ponches, BR robadas, AVE promedio, OBP en base, SLG slugging, OPS (OBP + SLG).",
            "Pitcheo: JJ juegos, JI iniciados, JG ganados, JP perdidos, JS salvados, EL entradas, CL carreras limpias, PCL carreras limpias por 9 entradas, WHIP embasados por entrada, LZ lanzamientos, K/9 ponches por 9 entradas.",
            "En la Anotación, E son los errores y DEC la decisión del lanzador."),

        ["automatica"] = E("Automática o manual", "Automática: la arma tu cuerpo técnico. Manual: la tuya, y se respeta cada juego.",
            "Quién decide la alineación y la rotación.",
            "Si guardas una propia pasa a Manual; vuelve a Automática cuando quieras.",
            "En Automática tu cuerpo técnico elige cada juego según quién está mejor y descansado. En Manual se respeta la tuya; si un jugador se lesiona, solo se cubre su hueco mientras se recupera."),

        ["rotacion5"] = E("Rotación de cinco", "Cinco abridores que se turnan. Un abridor necesita unas jornadas de descanso.",
            "Tus cinco abridores, que se turnan juego a juego.",
            "El orden lo pones tú (Manual) o tu cuerpo técnico (Automática).",
            "Un abridor necesita unas jornadas para recuperarse; si le toca cansado, aguanta menos lanzamientos. El cerrador no puede estar en la rotación: entra en los salvamentos."),

        // ---------------- Buzón, liga y ajustes ----------------
        ["buzon"] = E("Buzón", "Tus noticias: resultados, nómina, cambios, Sub-23 y liga. Aquí llegan las ofertas.",
            "Tus noticias, jornada a jornada.",
            "Todo lo que pasa en tu equipo y en la liga.",
            "Aquí llegan las ofertas de cambio de la IA, los avisos de contratos y, en línea, las notas del comisionado."),

        ["listo"] = E("Listo", "Avisa al comisionado de que terminaste esta jornada. No obliga a nadie a esperar.",
            "En una liga en línea, \"Marcar listo\" dice que terminaste lo tuyo en esta jornada.",
            "Lo marcas tú; se borra cuando la liga avanza.",
            "El comisionado ve quién está listo, pero puede avanzar sin esperar a todos."),

        ["comisionado"] = E("Comisionado", "El único que avanza la liga y puede vetar cambios entre GMs.",
            "El GM que creó la liga.",
            "Nada: es siempre quien la creó.",
            "Solo él avanza las jornadas, abre el draft en vivo y puede vetar los cambios entre GMs hasta el próximo avance. Sus propios cambios no necesitan veto."),

        ["nomina_invalida"] = E("Nómina inválida", "Tu roster incumple una regla. Si el comisionado avanza así, la IA lo arregla por ti.",
            "Tu roster incumple una regla: más de 25, por debajo de los mínimos o un Sub-23 de más de 15.",
            "Un cambio, una lesión o el draft.",
            "Puedes arreglarlo tú. Si el comisionado avanza antes, la IA hace los mismos ajustes que en sus equipos y te deja una nota en el Buzón."),

        ["revision_veto"] = E("Cambios en revisión", "Hasta el próximo avance el comisionado puede deshacerlo; sus piezas quedan bloqueadas.",
            "Un cambio entre dos GMs se hace en el momento, pero queda en revisión hasta el próximo avance.",
            "Solo el comisionado puede vetarlo.",
            "Si lo veta, cada pieza vuelve a su equipo y la moral perdida se devuelve. Mientras tanto, esas piezas no se pueden liberar ni volver a cambiar."),

        ["reloj_duelo"] = E("Reloj del duelo en línea", "30 s por elección; si se acaba, elige la IA. Recuperas el mando en el próximo turno.",
            "En un juego en línea tienes 30 segundos para cada elección.",
            "Si te desconectas o sales, la IA dirige tu equipo.",
            "Si se acaba el tiempo, elige la IA por ti, y recuperas el mando en el próximo turno al bate. Pausar o simular el resto contra otro humano necesita que los dos acepten."),

        ["draft_vivo"] = E("Draft en vivo", "60 s por pick. Si no estás conectado, tu lista elige al instante.",
            "El draft de una liga en línea, con todos conectados. Lo abre el comisionado.",
            "Cada GM humano tiene 60 segundos por pick.",
            "Si no estás conectado, tu lista elige al instante. La IA elige sus picks uno a uno, cada pocos segundos."),

        ["suspendido"] = E("Suspendido y en pausa", "En pausa: los dos aceptaron pausar. Suspendido: nadie conectado; la IA lo termina.",
            "El estado de un juego en vivo entre GMs.",
            "\"En pausa\": los dos GMs aceptaron pausar. \"Suspendido\": no queda ningún humano conectado.",
            "Un juego suspendido no bloquea el avance: la IA lo termina cuando el comisionado avanza."),

        ["partido_rapido"] = E("Partido rápido", "Un juego suelto de práctica: no toca tu carrera ni guarda estadísticas.",
            "Un partido suelto desde el menú principal: la gira por los 16 parques con sus carteles.",
            "↑↓ pasan por Parque, Visitante, Local, Hora y Controlas; ←→ cambian cada uno; Enter juega y Esc vuelve al menú. El local sigue al parque, salvo que lo cambies: entonces es un parque neutral.",
            "Siempre son 9 entradas, de día, de tarde o de noche. No toca ninguna carrera y no guarda estadísticas."),
    };
}
