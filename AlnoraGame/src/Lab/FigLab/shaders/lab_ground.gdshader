// Figure lab · ground: a flat paper ground with the figure's shadow. FigLab projects the body
// as capsules along the sun onto the ground (seg_a to seg_b, radius seg_r, seg_n of them) and
// gives the point between the feet; the ground fades into the background away from it.
shader_type spatial;
render_mode unshaded, cull_disabled, blend_mix;

uniform int seg_n = 0;
uniform vec2 seg_a[16];
uniform vec2 seg_b[16];
uniform float seg_r[16];
uniform vec2 feet = vec2(0.0);
uniform vec4 ground : source_color = vec4(0.9, 0.86, 0.76, 1.0);
uniform vec4 shadow : source_color = vec4(0.62, 0.58, 0.5, 1.0);
uniform float reach = 2.6;
uniform float soft = 0.02;

varying vec2 wp;

void vertex() {
	wp = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
}

void fragment() {
	float s = 0.0;
	for (int i = 0; i < 16; i++) {
		if (i >= seg_n) break;
		vec2 ab = seg_b[i] - seg_a[i];
		float t = clamp(dot(wp - seg_a[i], ab) / max(dot(ab, ab), 1e-6), 0.0, 1.0);
		float d = length(wp - seg_a[i] - ab * t);
		s = max(s, 1.0 - smoothstep(seg_r[i] - soft, seg_r[i] + soft, d));
	}
	ALBEDO = mix(ground.rgb, shadow.rgb, s);
	ALPHA = 1.0 - smoothstep(reach * 0.6, reach, length(wp - feet));
}
