shader_type spatial;

void fragment() {
	discard;
}
