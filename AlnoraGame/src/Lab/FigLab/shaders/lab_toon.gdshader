// Figure lab · toon fill: one flat colour in two bands, lit and shade, split by the sun.
// FigLab reads the sun direction from this shader's default (sun_dir) and hands it to the
// jersey, face and ground materials.
shader_type spatial;
render_mode unshaded, cull_back;

uniform vec4 albedo : source_color = vec4(0.8, 0.8, 0.8, 1.0);
uniform vec3 sun_dir = vec3(-0.55, 1.0, -0.42);
uniform float shade : hint_range(0.0, 1.0) = 0.72;
uniform float band : hint_range(-1.0, 1.0) = 0.05;

void fragment() {
	vec3 l = normalize((VIEW_MATRIX * vec4(sun_dir, 0.0)).xyz);
	float lit = step(band, dot(normalize(NORMAL), l));
	ALBEDO = albedo.rgb * mix(shade, 1.0, lit);
}
