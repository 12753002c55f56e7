// Figure lab · face: the head in the toon bands, with the portrait printed on its front.
// The portrait (face_tex, its mask in mask_tex) is projected from the front of the head: the
// brim row of the source sits at height anchor_z, px_per_unit source pixels per metre, the
// centre column at anchor_px.x. Where the mask is clear the portrait's skin is graded toward
// the figure's; the print fades out toward the sides between fade0 and fade1 and stops at the
// chin. Above the hairline (8 points: source px around the head from the front, height) the
// head takes the hair colour. UV2.x = 1 marks the ears.
shader_type spatial;
render_mode unshaded, cull_back;

uniform sampler2D face_tex : source_color, filter_linear_mipmap;
uniform sampler2D mask_tex : filter_linear;
uniform bool has_face = false;
uniform vec2 tex_px = vec2(1000.0, 1000.0);
uniform vec2 anchor_px = vec2(502.0, 188.0);
uniform float anchor_z = 0.08;
uniform float px_per_unit = 900.0;
uniform float chin_px = 442.0;
uniform float fade0 = 0.35;
uniform float fade1 = 0.65;
uniform float face_shade_k = 1.0;
uniform vec4 skin : source_color = vec4(0.6, 0.4, 0.3, 1.0);
uniform vec4 hair : source_color = vec4(0.118, 0.09, 0.07, 1.0);
uniform float head_r = 0.188;
uniform vec3 grade = vec3(1.0);
uniform vec2 hairline[8];
uniform vec3 sun_dir = vec3(-0.55, 1.0, -0.42);
uniform float shade : hint_range(0.0, 1.0) = 0.72;

varying vec3 lp;
varying vec3 ln;
varying float ear;

void vertex() {
	lp = VERTEX;
	ln = NORMAL;
	ear = UV2.x;
}

float hairline_z(float d) {
	if (d <= hairline[0].x) return hairline[0].y;
	for (int i = 1; i < 8; i++) {
		if (d <= hairline[i].x) {
			float t = (d - hairline[i - 1].x) / max(hairline[i].x - hairline[i - 1].x, 0.001);
			return mix(hairline[i - 1].y, hairline[i].y, t);
		}
	}
	return hairline[7].y;
}

void fragment() {
	vec3 col = skin.rgb;
	float k = 1.0;
	if (ear < 0.5) {
		// Around the head from the front centre, in source pixels.
		float d = abs(atan(lp.y, lp.x)) * head_r * px_per_unit;
		if (lp.z > hairline_z(d)) col = hair.rgb;
		if (has_face) {
			vec2 px = vec2(anchor_px.x + lp.y * px_per_unit, anchor_px.y + (anchor_z - lp.z) * px_per_unit);
			vec2 uv = px / tex_px;
			float front = smoothstep(fade0, fade1, normalize(ln).x);
			if (px.y < chin_px && uv.x > 0.0 && uv.x < 1.0 && uv.y > 0.0 && uv.y < 1.0 && front > 0.0) {
				vec4 f = texture(face_tex, uv);
				bool bare = dot(texture(mask_tex, uv), vec4(1.0)) < 0.01;
				vec3 fc = bare ? f.rgb * grade : f.rgb;
				col = mix(col, fc, f.a * front);
				k = mix(1.0, face_shade_k, f.a * front);
			}
		}
	}
	vec3 l = normalize((VIEW_MATRIX * vec4(sun_dir, 0.0)).xyz);
	float lit = step(0.05, dot(normalize(NORMAL), l));
	ALBEDO = col * mix(1.0 - (1.0 - shade) * k, 1.0, lit);
}
