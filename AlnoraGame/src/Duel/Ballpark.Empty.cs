using Godot;
using Alnora.Data;
using Alnora.Rules;
using Alnora.LLM;

namespace Alnora.Game.Duel;


public partial class Ballpark : Control
{
}
